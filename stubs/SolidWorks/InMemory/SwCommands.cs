// Stand-in for SolidWorks: the CommandManager (command groups with their items and icon lists, the
// CommandManager tabs with their boxes) and the task-pane views, recorded so a test can read them.
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.InMemory
{
    public partial class SwCommandManager : ICommandManager
    {
        private int _nextCommandId = 33000;

        public List<SwCommandGroup> Groups { get; } = new List<SwCommandGroup>();
        public List<SwCommandTab> Tabs { get; } = new List<SwCommandTab>();

        public SwCommandGroup Group(int userId) => Groups.FirstOrDefault(g => g.UserID == userId);
        internal int NextCommandId() => _nextCommandId++;

        public ICommandGroup CreateCommandGroup2(int UserID, string Title, string ToolTip, string Hint, int Position, bool IgnorePreviousVersion, ref int Errors)
        {
            if (Group(UserID) != null) { Errors = 2; return null; }   // swCreateCommandGroup_Exists
            Errors = 0;
            var g = new SwCommandGroup(this, UserID, Title, ToolTip, Hint, Position);
            Groups.Add(g);
            return g;
        }

        /// <summary>
        /// RuntimeOnly is ignored and the group is simply dropped from the list, whereas SolidWorks
        /// with RuntimeOnly false also clears the group's stored settings.
        /// </summary>
        public bool RemoveCommandGroup2(int UserID, bool RuntimeOnly) => Groups.RemoveAll(g => g.UserID == UserID) > 0;

        public ICommandTab GetCommandTab(int DocumentType, string Name)
            => Tabs.FirstOrDefault(t => t.DocumentType == DocumentType && t.Name == Name);

        public ICommandTab AddCommandTab(int DocumentType, string Name)
        {
            if (GetCommandTab(DocumentType, Name) != null) return null;
            var t = new SwCommandTab(DocumentType, Name);
            Tabs.Add(t);
            return t;
        }

        public bool RemoveCommandTab(ICommandTab Tab) => Tabs.Remove(Tab as SwCommandTab);
    }

    public partial class SwCommandItem
    {
        public string Name, HintString, ToolTip, CallbackFunction, EnableMethod;
        public int Position, ImageListIndex, UserID, MenuTBOption;
        /// <summary>The id SolidWorks gives the item when its group is activated; -1 before.</summary>
        public int CommandID = -1;
    }

    public partial class SwCommandGroup : ICommandGroup
    {
        private readonly SwCommandManager _owner;

        internal SwCommandGroup(SwCommandManager owner, int userId, string title, string toolTip, string hint, int position)
        {
            _owner = owner; UserID = userId; Title = title; ToolTip = toolTip; Hint = hint; Position = position;
            CommandID = new IndexedProperty<int, int>(i => i >= 0 && i < Items.Count ? Items[i].CommandID : -1);
        }

        public int UserID { get; }
        public string Title { get; }
        public string ToolTip { get; }
        public string Hint { get; }
        public int Position { get; }
        public object IconList { get; set; }
        public object MainIconList { get; set; }
        public bool HasToolbar { get; set; }
        public bool HasMenu { get; set; }
        public bool IsActive { get; private set; }
        public List<SwCommandItem> Items { get; } = new List<SwCommandItem>();
        public IndexedProperty<int, int> CommandID { get; }

        public int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex, string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption)
        {
            Items.Add(new SwCommandItem
            {
                Name = Name, Position = Position, HintString = HintString, ToolTip = ToolTip, ImageListIndex = ImageListIndex,
                CallbackFunction = CallbackFunction, EnableMethod = EnableMethod, UserID = UserID, MenuTBOption = MenuTBOption
            });
            return Items.Count - 1;
        }

        public bool Activate()
        {
            foreach (var item in Items.Where(i => i.CommandID < 0)) item.CommandID = _owner.NextCommandId();
            IsActive = true;
            return true;
        }
    }

    public partial class SwCommandTab : ICommandTab
    {
        internal SwCommandTab(int documentType, string name) { DocumentType = documentType; Name = name; }

        public int DocumentType { get; }
        public string Name { get; }
        public List<SwCommandTabBox> Boxes { get; } = new List<SwCommandTabBox>();

        public ICommandTabBox AddCommandTabBox()
        {
            var box = new SwCommandTabBox();
            Boxes.Add(box);
            return box;
        }
    }

    public partial class SwCommandTabBox : ICommandTabBox
    {
        public List<int> CommandIDs { get; } = new List<int>();
        public List<int> TextDisplayStyles { get; } = new List<int>();

        public bool AddCommands(object CommandIDs, object TextDisplayStyles)
        {
            var ids = CommandIDs as int[];
            var styles = TextDisplayStyles as int[];
            if (ids == null || styles == null || ids.Length != styles.Length) return false;
            this.CommandIDs.AddRange(ids);
            this.TextDisplayStyles.AddRange(styles);
            return true;
        }
    }

    public partial class SwTaskpaneView : ITaskpaneView
    {
        private readonly SwApp _app;

        internal SwTaskpaneView(SwApp app, object icon, string toolTip) { _app = app; Icon = icon; ToolTip = toolTip; }

        public object Icon { get; }
        public string ToolTip { get; }
        public long WindowHandle { get; private set; }
        public bool Shown { get; private set; }

        /// <summary>
        /// Only the handle is stored and no window is hosted, unlike SolidWorks, which shows the
        /// window with that handle inside the task-pane view.
        /// </summary>
        public bool DisplayWindowFromHandlex64(long Handle) { WindowHandle = Handle; return true; }
        public bool ShowView() { Shown = true; return true; }
        public bool DeleteView() => _app.TaskpaneViews.Remove(this);
    }
}
