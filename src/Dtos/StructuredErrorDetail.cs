/*
 * The errors of one host in a playbook run, one TaskError per failed task, with the task's output
 * lines and, where the host reported them, the Suricata log lines and the log's path.
 */
namespace BrameRix.Dtos;

public class StructuredErrorDetail
{
    public string Host { get; set; } = string.Empty;
    public List<TaskError> TaskErrors { get; set; } = [];
}

public class TaskError
{
    public string? Task { get; set; }
    public string? Message { get; set; }
    public List<string>? StdoutLines { get; set; }
    public List<string>? StderrLines { get; set; }
    public List<string>? SuricataLogLines { get; set; }
    public string? SuricataLogPath { get; set; }
}
