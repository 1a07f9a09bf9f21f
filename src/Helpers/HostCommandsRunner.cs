/*
 * Reads the MariaDB client and Ansible versions from the host by running shell pipelines through
 * /bin/bash and returning their captured standard output unchanged. Both methods return an empty
 * string if starting or reading the process throws, but only the Ansible one logs the error.
 */
using System;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace BrameRix.Helpers;

public class HostCommandsRunner
{
    static public string GetMariaDbVersion()
    {

        try
        {
            string output = "";
            // grep -o prints every dotted triple on its own line, so the result may hold several
            // versions and a trailing newline.
            var processInfo = new ProcessStartInfo
            {
                FileName = "/bin/bash",
                Arguments = @"-c ""mysql --version | grep -oP '(\d+\.\d+\.\d+)'""",
                RedirectStandardOutput = true,
            };

            using (var process = Process.Start(processInfo))
            {
                // ReadToEnd waits for the pipeline to close its output. The exit code is never
                // checked, so a missing mysql yields empty output rather than an exception.
                output = process.StandardOutput.ReadToEnd();
            }
            return output;
        }
        catch (Exception)
        {
            return "";
        }
    }

    static public string GetAnsibleVersion(ILogger logger)
    {
        try
        {
            string output = "";
            // head -n1 keeps only the first line of ansible's output, so at most the version on
            // that line is matched.
            var processInfo = new ProcessStartInfo
            {
                FileName = "/bin/bash",
                Arguments = @"-c ""ansible --version | head -n1 | grep -oP '(\d+\.\d+\.\d+)'""",
                RedirectStandardOutput = true,
            };
            
            using (var process = Process.Start(processInfo))
            {
                output = process.StandardOutput.ReadToEnd();
            }
            return output;
        }
        catch (Exception e)
        {
            // Adds the inner exception's message one level deep, if there is one.
            var errMsg = $"Error getting Ansible version, error: {e.Message}";
            if (e.InnerException != null)
            {
                errMsg += $", {e.InnerException.Message}";
            }
            logger.LogError(errMsg);
            return "";
        }
    }
}
