using System;
using Garrolor.Rds.Installer.CustomActions;
using Microsoft.Deployment.WindowsInstaller;

// Does msiexec's part: runs the custom action twice with a stand-in session and prints each log.
for (var run = 1; run <= 2; run++)
{
    var session = new Session();
    var result = CustomActions.AddRdsAccessKeyAction(session);
    Console.WriteLine($"Run {run}: {result}");
    session.Messages.ForEach(i_Message => Console.WriteLine("  " + i_Message));
}
