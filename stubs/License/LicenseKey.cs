/*
 * Stand-in for the vendor's licence service, which cannot be had here. It holds the product id,
 * bundle and key it is given and always refuses: isLicensed stays false, and onLicensed is raised
 * after a changed key has been checked, so the driver reads the (unchanged) refusal.
 */
using System;
using System.Reflection;

namespace SOLNOTEC.License
{
    public class LicenseKey : IDisposable
    {
        public Action onLicensed;

        public LicenseKey(Assembly assembly, int seconds)
        {
            Assembly = assembly;
        }

        public Assembly Assembly { get; }
        public string ID { get; private set; }
        public string Bundle { get; private set; }
        public string Key { get; private set; }

        public bool isLicensed => false;

        public void setID(string id) { ID = id; }

        public void setBundle(string bundle) { Bundle = bundle; }

        public void applyKey(bool hasKey, bool changed, string key)
        {
            if (!changed) return;
            Key = key;
            onLicensed?.Invoke();
        }

        public void Dispose()
        {
            onLicensed = null;
        }
    }
}
