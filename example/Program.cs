using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Aurora;
using Aurora.Api;

// Does the Aurora host's part: builds the environment, loads the plug-in's IEquipmentSetup and starts it.
static class Program
{
    [STAThread]
    static int Main()
    {
        var env = new AuroraEnvironment();
        var plugin = Assembly.Load("ILSOS_PrismaticRD_PTOP");
        Type[] types;
        try { types = plugin.GetTypes(); }
        catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); } // the WPF screens' types do not load off Windows
        var setupType = types.First(t => typeof(IEquipmentSetup).IsAssignableFrom(t) && !t.IsAbstract && t.Assembly == plugin);
        var setup = (IEquipmentSetup)Activator.CreateInstance(setupType, nonPublic: true);
        env.Setup = setup;
        Console.WriteLine($"Loaded {setup.GetEquipmentName()} ({setupType.FullName})");

        try
        {
            return Run(env, setup);
        }
        catch (Exception e) when (e is System.IO.FileNotFoundException || e is TypeLoadException || e is NotImplementedException)
        {
            Console.WriteLine($"Stopped where WPF is needed: {e.Message}");
            return 1;
        }
    }

    // As the WPF host: an Application before the plug-in is set up, then one window with a tab per registered screen, until it closes.
    static int Run(AuroraEnvironment env, IEquipmentSetup setup)
    {
        var app = new Application();
        setup.RegisterSettings(env.RegisterSetting);
        setup.RegisterDevices(env.DeviceRegistry);
        setup.RegisterModels(env.RegisterModel);
        setup.RegisterRecipes(env.RegisterRecipe);
        setup.RegisterSequences(env.RegisterSequence);
        setup.RegisterServices(env.ServiceRegistry);
        setup.RegisterViews(env.ViewManager);
        setup.BuildMainStatusView(new MainStatusBuilder());
        env.ActivateDevices().Wait();
        setup.OnStartUp();

        var tabs = new TabControl();
        foreach (Aurora.View.MainMenu menu in ((ViewManager)env.ViewManager).Menus)
            foreach (var (name, view) in menu.SubMenus)
                tabs.Items.Add(new TabItem { Header = $"{menu.Name} / {name}", Content = view });
        var window = new Window { Title = setup.GetEquipmentName(), Content = tabs };
        window.Closed += (sender, e) => setup.OnShutDown();
        return app.Run(window);
    }
}
