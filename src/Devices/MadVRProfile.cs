/*
 * Plain holder for one picture profile's identifiers and names, all strings that start empty and
 * can be set by any caller; text joins the group name and the name for display.
 */
namespace SOLNOTEC.Devices
{
    public class MadVRProfile
    {
        private string mGroup = string.Empty;
        private string mGroupId = string.Empty;
        private string mGroupName = string.Empty;
        private string mId = string.Empty;
        private string mIndex = string.Empty;
        private string mName = string.Empty;

        public MadVRProfile() { }

        public string group { get => mGroup; set => mGroup = value; }

        public string groupId { get => mGroupId; set => mGroupId = value; }

        public string groupName { get => mGroupName; set => mGroupName = value; }

        public string id { get => mId; set => mId = value; }

        public string index { get => mIndex; set => mIndex = value; }

        public string name { get => mName; set => mName = value; }

        /// <summary>
        /// For example, groupName "Films" and name "Night" give "Films: Night"; with neither set
        /// the result is ": ".
        /// </summary>
        public string text => groupName + ": " + name;
    }
}
