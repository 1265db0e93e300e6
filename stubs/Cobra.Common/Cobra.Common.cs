// Stand-in for the CRM host's API assembly Cobra.Common: only the types and members that the
// plug-in calls. The host program (stubs/CobraHost) fills CobraMain and registers its services.
using System;
using System.Collections.Generic;
using Cobra.Common.Commands.Classes;
using Cobra.Common.Commands.Extern.Classes;

namespace Cobra.Common
{
    public static class CobraMain
    {
        public static ServiceContainer Container = new ServiceContainer();
        public static System.Windows.Forms.Form MainForm;
        public static UnitOfWorkProvider UnitOfWorkProvider = new UnitOfWorkProvider();
        public static CobraStatusInfo CobraStatusInfo = new CobraStatusInfo();
    }

    public class ServiceContainer
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
        public void Register<T>(T service) { services[typeof(T)] = service; }
        public T ResolveType<T>() { return (T)services[typeof(T)]; }
    }

    public class UnitOfWorkProvider { public UnitOfWork DefaultUnitOfWork = new UnitOfWork(); }
    public class UnitOfWork { public string SQLConnectionString { get; set; } }
    public class CobraStatusInfo { public bool DatabaseOpen { get; set; } }
}

namespace Cobra.Common.Commands.Classes
{
    [Flags]
    public enum CommandStates { None = 0, StartupDisabled = 1 }

    public class CobraCommand
    {
        public class CobraChangedEvent : EventArgs { public CommandStates NewState { get; set; } }
        public string Caption { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
    }
}

namespace Cobra.Common.Commands.Extern.Classes
{
    public class ExternalCommand : CobraCommand
    {
        public ExternalCommand(string name, string caption, string tooltip, System.Drawing.Image smallImage, System.Drawing.Image largeImage, Action action)
        {
            Name = name; Caption = caption; Tooltip = tooltip; SmallImage = smallImage; LargeImage = largeImage; Action = action;
        }
        public string Name { get; }
        public string Tooltip { get; }
        public System.Drawing.Image SmallImage { get; }
        public System.Drawing.Image LargeImage { get; }
        public Action Action { get; }
        public bool Active { get; set; }
        public bool OptiReg { get; set; }
    }

    public class RibbonTab
    {
        public RibbonTab(string caption) { Caption = caption; }
        public string Caption { get; }
        public List<RibbonGroup> Groups { get; } = new List<RibbonGroup>();
    }

    public class RibbonGroup
    {
        public RibbonGroup(string caption) { Caption = caption; }
        public string Caption { get; }
        public List<ExternalCommand> Commands { get; } = new List<ExternalCommand>();
    }
}

namespace Cobra.Common.Commands.Extern.Interfaces
{
    public interface IExternalModule
    {
        string Name { get; }
        List<RibbonTab> Tabs { get; }
    }
}

namespace Cobra.Common.Commands.Interfaces
{
    public interface IRibbonContextController { object Current { get; } }
}

namespace Cobra.Common.Database.Interfaces.Data
{
    public enum QueryViewFlags { DefaultNoQuery }
}

namespace Cobra.Common.ParkedQueries.Interfaces
{
    public interface IQueryManager
    {
        void ResetCount();
        void TurnQueryOn(Cobra.Common.Database.Interfaces.Data.QueryViewFlags flags);
    }
}

namespace Cobra.Common.Database.Interfaces
{
    public interface IQueryInfo
    {
        string QueryTableName { get; }
        Cobra.Common.ParkedQueries.Interfaces.IQueryManager QueryManager { get; }
    }

    public interface IQueryController { int GetQueryAddressCount(); }
}

namespace Cobra.Common.GridControls.Classes
{
    public class DataSourceInfo { public string Name { get; set; } }
}

namespace Cobra.Common.GridControls.Interfaces
{
    public interface IGridController { Cobra.Common.GridControls.Classes.DataSourceInfo GetDefaultDataSourceInfo(string name); }
}

namespace Cobra.Common.Settings.Interfaces
{
    public interface ISettings
    {
        string UserDirctory { get; }
        string SystemDirectory { get; }
    }
}

namespace Cobra.Common.SystemInfo
{
    public interface ICobraSystemInfo { int VersionMajor { get; } }
}

namespace Cobra.Common.UserManagement
{
    public class CobraUser { public string Shortname { get; set; } }
    public interface IUserManagement { CobraUser CurrentUser { get; } }
}
