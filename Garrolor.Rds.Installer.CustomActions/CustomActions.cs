/*
 * Windows Installer custom action that registers a fixed access key with the updater only when the
 * key is missing, and then restarts the updater. When the key is already present it only logs.
 */
using Microsoft.Deployment.WindowsInstaller;
using UU.Extensions;

namespace Garrolor.Rds.Installer.CustomActions
{
    public class CustomActions
    {
        private const string RDS_GARROLOR_UU_ACCESS_KEY = "<RDS_ACCESS_KEY>";

        [CustomAction]
        public static ActionResult AddRdsAccessKeyAction(Session session)
        {
            session.Log("AddRdsAccessKeyAction started...");

            if (Updater.ContainsKey(RDS_GARROLOR_UU_ACCESS_KEY))
            {
                session.Log("Access key already exists");
            }
            else
            {
                session.Log("Access key not found, adding to updater...");
                Updater.AddKey(RDS_GARROLOR_UU_ACCESS_KEY);
                session.Log("Restart Garrolor UU...");
                // The restart runs only on the branch that added the key.
                Updater.Stop();
                Updater.Start(null);
                session.Log("Done.");
            }
            session.Log("AddRdsAccessKeyAction finished.");

            // Both branches return Success.
            return ActionResult.Success;
        }
    }
}
