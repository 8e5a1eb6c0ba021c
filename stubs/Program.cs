/*
 * A plain stand-in for the host, not the host. A console program, run with Mono (or on Windows), that
 * loads the built action, fills the nine bridge slots in the order and shapes of src/IStepContext.cs,
 * calls PatentRuntime.PackageApi.Execute(object[]) and prints the string its task returns. While the
 * task runs, the main (STA) thread runs a WindowsBase Dispatcher loop, as the host's UI thread does.
 *
 * Usage:
 *   mono stubs/bin/Debug/net472/Quicker.Host.exe --data <folder> [--action <dll>] [--action-id <guid>]
 *        [--trigger <t>] [--cloud <folder>] [--register <file>] [<quicker_in_param>]
 *   --data       the action's data folder (required; answered to GetActionDataDirectory, created if missing)
 *   --action     the built action; default: PatentRuntime.dll in this program's own folder
 *   --action-id  bridge slot 1; default a4cdb8f2-2532-4918-8ae9-2c5a18b7427c (fixed for the stand-in)
 *   --trigger    bridge slot 2 and the variable hostTrigger; default "manual"
 *   --cloud      folder that keeps the cloud backup values; default <data>/stand-in-cloud
 *   --register   the register (stubs/OfficialRegister.cs) the browser bridge answers query scripts
 *                from, e.g. stubs/sample-register.json; without it every number is not found
 *   <quicker_in_param>  the variable quicker_in_param, e.g. --selfcheck, --authcheck, --feecheck, --scan;
 *                any argument that is not one of the options above counts as it (at most one)
 * Exit code: 0 with the returned string on stdout; 1 with the exception on stderr; 2 for a bad command line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;
using Quicker.Public;

namespace Quicker.Host
{
    /// <summary>The stand-in's state for one run: input and trigger, cache, sub-programs and native context.</summary>
    public sealed class StandIn
    {
        public const string DefaultActionId = "a4cdb8f2-2532-4918-8ae9-2c5a18b7427c";

        public StandIn(string dataDirectory, string cloudDirectory, string actionId, string trigger, string input)
        {
            ActionId = actionId;
            Trigger = trigger;
            Input = input ?? "";
            Cache = new ExpiringCache();
            SubPrograms = new SubPrograms(cloudDirectory, Cache);
            Context = new StandInContext(dataDirectory, SubPrograms.Run);
        }

        public string ActionId { get; private set; }
        public string Trigger { get; private set; }
        public string Input { get; private set; }
        public ExpiringCache Cache { get; private set; }
        public SubPrograms SubPrograms { get; private set; }
        public StandInContext Context { get; private set; }

        /// <summary>The action reads only quicker_in_param and hostTrigger; any other name is null.</summary>
        public object GetVariable(string name)
        {
            return name == "quicker_in_param" ? Input : name == "hostTrigger" ? Trigger : null;
        }

        /// <summary>The nine slots, in the order and delegate shapes of src/IStepContext.cs.</summary>
        public object[] CreateBridge()
        {
            return new object[]
            {
                Context,
                ActionId,
                Trigger,
                new Func<string, object>(GetVariable),
                new Action<string, object>((name, value) => { }), // the action sets no variable
                new Func<string, IDictionary<string, object>, IDictionary<string, object>>(SubPrograms.Run),
                new Action<string, object, int>(Cache.Write),
                new Func<string, object>(Cache.Remove),
                new Func<string, object, object>(Cache.Read)
            };
        }
    }

    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            string data = null, action = null, actionId = StandIn.DefaultActionId, trigger = "manual", cloud = null, register = null, input = null;
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                bool option = arg == "--data" || arg == "--action" || arg == "--action-id" || arg == "--trigger" || arg == "--cloud" || arg == "--register";
                if (option && i + 1 >= args.Length) return Usage(arg + " needs a value.");
                if (arg == "--data") data = args[++i];
                else if (arg == "--action") action = args[++i];
                else if (arg == "--action-id") actionId = args[++i];
                else if (arg == "--trigger") trigger = args[++i];
                else if (arg == "--cloud") cloud = args[++i];
                else if (arg == "--register") register = Path.GetFullPath(args[++i]);
                else if (input == null) input = arg;
                else return Usage("Only one quicker_in_param may be given.");
            }
            if (string.IsNullOrWhiteSpace(data)) return Usage("--data is required.");
            data = Path.GetFullPath(data);
            Directory.CreateDirectory(data);
            cloud = Path.GetFullPath(cloud ?? Path.Combine(data, "stand-in-cloud"));
            string here = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            action = Path.GetFullPath(action ?? Path.Combine(here, "PatentRuntime.dll"));

            try
            {
                StandIn standIn = new StandIn(data, cloud, actionId, trigger, input);
                if (register != null) standIn.SubPrograms.Register = OfficialRegister.Load(register);
                Task<string> task = Start(action, standIn.CreateBridge());
                RunDispatcherUntil(task);
                Console.Out.WriteLine(task.GetAwaiter().GetResult());
                return 0;
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error);
                return 1;
            }
        }

        static int Usage(string problem)
        {
            Console.Error.WriteLine(problem);
            Console.Error.WriteLine("usage: Quicker.Host.exe --data <folder> [--action <dll>] [--action-id <guid>] [--trigger <t>] [--cloud <folder>] [--register <file>] [<quicker_in_param>]");
            return 2;
        }

        /// <summary>Loads the action and calls PackageApi.Execute on this (the UI) thread.</summary>
        static Task<string> Start(string actionPath, object[] bridge)
        {
            // The action refers to this assembly by name; answer with the one already running.
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs e)
            {
                return new AssemblyName(e.Name).Name == typeof(Program).Assembly.GetName().Name ? typeof(Program).Assembly : null;
            };
            Type api = Assembly.LoadFrom(actionPath).GetType("PatentRuntime.PackageApi", true);
            MethodInfo execute = api.GetMethod("Execute", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(object[]) }, null);
            if (execute == null || execute.ReturnType != typeof(Task<string>))
                throw new MissingMethodException("PatentRuntime.PackageApi has no public static Task<string> Execute(object[]).");
            try { return (Task<string>)execute.Invoke(null, new object[] { bridge }); }
            catch (TargetInvocationException error) when (error.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error.InnerException).Throw();
                throw;
            }
        }

        /// <summary>Runs this thread's dispatcher until the task has ended.</summary>
        static void RunDispatcherUntil(Task task)
        {
            if (task == null) throw new InvalidOperationException("PackageApi.Execute returned no task.");
            if (task.IsCompleted) return;
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            DispatcherFrame frame = new DispatcherFrame();
            // BeginInvoke(priority, delegate): Mono's WindowsBase implements this overload, not Invoke or BeginInvoke(delegate).
            task.ContinueWith(delegate { dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate { frame.Continue = false; })); }, TaskScheduler.Default);
            Dispatcher.PushFrame(frame);
        }
    }
}
