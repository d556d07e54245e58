// Stand-in for the xCAD framework, which no package registry serves: the add-in base class, the
// application and document wrappers, the command group and the attributes the add-in uses, joined
// to the in-memory host application of Application.cs. Only the members the add-in calls.
using System;
using System.Reflection;
using CadHost;
using SolidWorks.Interop.sldworks;
using Xarial.XCad.Base.Attributes;
using Xarial.XCad.Base.Enums;
using Xarial.XCad.Documents;
using Xarial.XCad.SolidWorks.Documents;
using Xarial.XCad.SolidWorks.UI.Commands;

namespace Xarial.XCad.Base.Attributes
{
    [AttributeUsage(AttributeTargets.All)]
    public class TitleAttribute : Attribute
    {
        public string Title { get; }
        public TitleAttribute(string title) { Title = title; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class IconAttribute : Attribute
    {
        public IconAttribute(Type resourceType, string resourceName) { }
    }
}

namespace Xarial.XCad.Base.Enums
{
    public enum MessageBoxIcon_e { Info }

    public enum MessageBoxButtons_e { Ok }
}

namespace Xarial.XCad.Documents
{
    public interface IXDocument { }
}

namespace Xarial.XCad.SolidWorks.Documents
{
    public interface ISwDocument : IXDocument
    {
        IModelDoc2 Model { get; }
    }

    public class SwDocument : ISwDocument
    {
        public IModelDoc2 Model { get; }
        public SwDocument(IModelDoc2 model) { Model = model; }
    }

    /// <summary>
    /// Open documents of the host; the host's open, new and activate notifications are raised
    /// here with the document wrapped.
    /// </summary>
    public class SwDocumentCollection
    {
        private readonly HostApplication _host;
        public event Action<IXDocument> DocumentActivated;
        public event Action<IXDocument> NewDocumentCreated;
        public event Action<IXDocument> DocumentOpened;

        public SwDocumentCollection(HostApplication host)
        {
            _host = host;
            host.DocumentOpened += m => DocumentOpened?.Invoke(new SwDocument(m));
            host.DocumentCreated += m => NewDocumentCreated?.Invoke(new SwDocument(m));
            host.DocumentActivated += m => DocumentActivated?.Invoke(new SwDocument(m));
        }

        public ISwDocument Active => _host.IActiveDoc2 == null ? null : new SwDocument(_host.IActiveDoc2);
    }
}

namespace Xarial.XCad.UI.Commands
{
    /// <summary>
    /// The commands of one enum; a click on any of them raises CommandClick with its member.
    /// </summary>
    public class CommandGroup<TCmdEnum> where TCmdEnum : Enum
    {
        public event Action<TCmdEnum> CommandClick;

        internal void Click(TCmdEnum cmd) => CommandClick?.Invoke(cmd);
    }
}

namespace Xarial.XCad.SolidWorks.UI.Commands
{
    public class SwCommandManager
    {
        private readonly HostCommandManager _host;
        public ICommandManager CmdMgr => _host;

        public SwCommandManager(HostCommandManager host) { _host = host; }

        /// <summary>
        /// Registers one tab, named after the enum's title, for parts, assemblies and drawings,
        /// holding one command per enum member.
        /// </summary>
        public Xarial.XCad.UI.Commands.CommandGroup<TCmdEnum> AddCommandGroup<TCmdEnum>() where TCmdEnum : Enum
        {
            var group = new Xarial.XCad.UI.Commands.CommandGroup<TCmdEnum>();
            string title = typeof(TCmdEnum).GetCustomAttribute<TitleAttribute>()?.Title ?? typeof(TCmdEnum).Name;
            foreach (int docType in new[] { 1, 2, 3 })
            {
                var tab = _host.AddCommandTab(docType, title);
                foreach (TCmdEnum cmd in Enum.GetValues(typeof(TCmdEnum))) tab.AddCommand(cmd.ToString(), () => group.Click(cmd));
            }
            return group;
        }
    }
}

namespace Xarial.XCad.SolidWorks
{
    public class SwApplication
    {
        public ISldWorks Sw { get; }
        public SwDocumentCollection Documents { get; }

        public SwApplication(HostApplication host)
        {
            Sw = host;
            Documents = new SwDocumentCollection(host);
        }

        public void ShowMessageBox(string msg, MessageBoxIcon_e icon = MessageBoxIcon_e.Info, MessageBoxButtons_e buttons = MessageBoxButtons_e.Ok)
        {
            Sw.SendMsgToUser2(msg, (int)icon, (int)buttons);
        }
    }

    public abstract class SwAddInEx
    {
        public SwApplication Application { get; private set; }
        public SwCommandManager CommandManager { get; private set; }

        public abstract void OnConnect();

        /// <summary>
        /// Called by the host when it loads the add-in: wraps the application and connects.
        /// </summary>
        public bool ConnectToSW(object ThisSW, int cookie)
        {
            var host = (HostApplication)ThisSW;
            Application = new SwApplication(host);
            CommandManager = new SwCommandManager(host.GetCommandManager(cookie));
            OnConnect();
            return true;
        }
    }
}
