/*
 * A plain stand-in for the host, not the host. These are the only members of Quicker.Public that the
 * action looks for: the native context the stand-in puts in bridge slot 0, the interface through which
 * the action runs a sub-program asynchronously, and the static class that tells the action its data
 * folder. The native context carries its own data folder, so a test can build one over a temp folder.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Quicker.Public
{
    /// <summary>What the action looks for on the native context to run a sub-program without blocking.</summary>
    public interface IRunSpAsync
    {
        Task<IDictionary<string, object>> RunSpAsync(string name, IDictionary<string, object> args);
    }

    /// <summary>The object in bridge slot 0.</summary>
    public sealed class StandInContext : IRunSpAsync
    {
        readonly Func<string, IDictionary<string, object>, IDictionary<string, object>> runSp;

        /// <param name="dataDirectory">The folder answered to GetActionDataDirectory.</param>
        /// <param name="runSp">The same sub-program table as bridge slot 5.</param>
        public StandInContext(string dataDirectory, Func<string, IDictionary<string, object>, IDictionary<string, object>> runSp)
        {
            if (string.IsNullOrWhiteSpace(dataDirectory)) throw new ArgumentException("A data folder is required.", "dataDirectory");
            if (runSp == null) throw new ArgumentNullException("runSp");
            DataDirectory = dataDirectory;
            this.runSp = runSp;
        }

        public string DataDirectory { get; private set; }

        /// <summary>Runs the sub-program on the thread pool; its failure becomes the task's failure.</summary>
        public Task<IDictionary<string, object>> RunSpAsync(string name, IDictionary<string, object> args)
        {
            return Task.Run(() => runSp(name, args));
        }
    }

    /// <summary>Tells the action where its data lives.</summary>
    public static class ActionDataDirectory
    {
        public static string GetActionDataDirectory(StandInContext context)
        {
            return context == null ? null : context.DataDirectory;
        }
    }
}
