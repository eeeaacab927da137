/*
 * Holds one watch rule read from the settings XML: which file-system event to react to, the folder
 * to watch, a file filter, whether subfolders count, and commands to run. The nested Event pairs
 * an executable path with its argument text. TriggerManager.ParseConfig fills these plain mutable
 * holders, and SystemWatcher.Watch and RunEvent read them.
 */
namespace LORVIVIO.TechArt.FileSystemWatcher
{
    public class Trigger
    {
        /// <summary>
        /// RunEvent runs Command only if it names an existing file, and passes Args followed by the
        /// quoted path of the file that raised the event.
        /// </summary>
        public class Event
        {
            private string mCommand;
            private string mArgs;

            public string Command
            {
                get { return mCommand; }
                set { mCommand = value; }
            }
            public string Args
            {
                get { return mArgs; }
                set { mArgs = value; }
            }
        }

        private string m_trigger;
        private string m_folder;
        private string m_fileType;
        private bool m_subFolders;
        private Event m_preEvent;
        private Event m_postEvent;

        /// <summary>
        /// Watch compares this case-sensitively with "Changed", "Created", "Deleted" and "Renamed";
        /// any other value attaches no handler.
        /// </summary>
        public string T_trigger
        {
            get
            {
                return m_trigger;
            }
            set
            {
                m_trigger = value;
            }
        }
        public string T_Folder
        {
            get
            {
                return m_folder;
            }
            set
            {
                m_folder = value;
            }
        }
        /// <summary>
        /// Used directly as the FileSystemWatcher filter pattern, such as "*.png".
        /// </summary>
        public string T_fileType
        {
            get
            {
                return m_fileType;
            }
            set
            {
                m_fileType = value;
            }
        }
        public bool T_subFolders
        {
            get
            {
                return m_subFolders;
            }
            set
            {
                m_subFolders = value;
            }
        }

        /// <summary>
        /// Stays null when the Trigger element has no PreEvent child; RunEvent then returns without
        /// doing anything.
        /// </summary>
        public Event preEvent
        {
            get
            {
                return m_preEvent;
            }
            set
            {
                m_preEvent = value;
            }
        }
        public Event postEvent
        {
            get
            {
                return m_postEvent;
            }
            set
            {
                m_postEvent = value;
            }
        }
    }
}
