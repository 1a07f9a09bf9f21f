/*
 * Runs the SQL scripts embedded in the assembly that the upgrade steps call before their code.
 */
using System.IO;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BrameRix.Data.DatabaseMigrationFunctions
{
    public static partial class DatabaseMigrationFunctions
    {
        /// <summary>
        /// Reads the embedded script by its manifest resource name and runs it as one command, with
        /// DELIMITER lines stripped as DatabaseUtils does. Throws when the resource is missing or a
        /// statement fails; the callers turn that into false.
        /// </summary>
        public static void ExecutePrebuiltScriptFromResource(this BrameRixContext dbContext, ILogger logger, Assembly assembly, string resourceName)
        {
            using var stream = assembly.GetManifestResourceStream(resourceName)
                ?? throw new FileNotFoundException($"The embedded migration script {resourceName} was not found.", resourceName);
            using var reader = new StreamReader(stream);
            var script = reader.ReadToEnd();

            script = script.Replace("DELIMITER //", "");
            script = script.Replace("DELIMITER ;", ";");
            script = script.Replace("END //", "END");

            logger.LogInformation("Running the migration script {ResourceName}.", resourceName);
            dbContext.Database.ExecuteSqlRaw(script);
        }
    }
}
