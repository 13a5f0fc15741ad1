/*
 * Holds a web-configurable flag and a URL string, which default to true and empty, and exposes
 * them as hasUrl and url under the webConfigurable attribute.
 */
using Crestron.SimplSharp;

namespace SOLNOTEC.BaseClass.EntityModel
{
    [SOLNOTECApi("webConfigurable")]
    public class SOLNOTECWebConfigurable
    {
        private bool _hasUrl = true;
        private string _url = string.Empty;

        public SOLNOTECWebConfigurable()
        {
        }

        public bool hasUrl
        {
            get { return _hasUrl; }
            set { _hasUrl = value; }
        }

        public string url
        {
            get { return _url; }
            set { _url = value; }
        }
    }
}
