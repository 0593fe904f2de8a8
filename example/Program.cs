using System;
using System.Linq;
using System.Reflection;
using Aurora;
using Aurora.Api;

// Does the Aurora host's part: builds the environment, loads the plug-in's IEquipmentSetup and starts it.
static class Program
{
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
        }
        catch (Exception e) when (e is System.IO.FileNotFoundException || e is TypeLoadException || e is NotImplementedException)
        {
            Console.WriteLine($"Stopped where WPF is needed: {e.Message}");
            return 1;
        }

        Console.WriteLine("Running. Press Enter to shut down.");
        Console.ReadLine();
        setup.OnShutDown();
        return 0;
    }
}
