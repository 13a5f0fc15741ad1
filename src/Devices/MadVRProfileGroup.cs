/*
 * Plain holder for one profile group's group, id and name strings, each starting empty and
 * settable by any caller.
 */
namespace SOLNOTEC.Devices
{
    public class MadVRProfileGroup
    {
        private string mGroup = string.Empty;
        private string mId = string.Empty;
        private string mName = string.Empty;

        public MadVRProfileGroup() { }

        public string group { get => mGroup; set => mGroup = value; }

        public string id { get => mId; set => mId = value; }

        public string name { get => mName; set => mName = value; }
    }
}
