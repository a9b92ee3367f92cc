// Stand-in for Windows Installer's managed custom-action API (the host program msiexec cannot run here).
// Only what the custom action uses: a session that keeps its log, the attribute and the result.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public class Session
    {
        public List<string> Messages { get; } = new List<string>();

        public void Log(string msg)
        {
            Messages.Add(msg);
        }
    }
}
