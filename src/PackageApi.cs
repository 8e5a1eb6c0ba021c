/*
 * Launcher entry point: rejects a bridge that is null or not nine slots long, then wraps it and
 * runs the action entry.
 */
using System;
using System.Threading.Tasks;

namespace PatentRuntime
{
    public static class PackageApi
    {
        public static Task<string> Execute(object[] bridge)
        {
            if (bridge == null || bridge.Length != 9) throw new InvalidOperationException("主程序与启动器协议不匹配。");
            return ProgramCore.ActionEntry.Exec(new IStepContext(bridge));
        }
    }
}
