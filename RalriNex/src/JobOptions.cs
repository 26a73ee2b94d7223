/*
 * Settable holder for a job's nullable title, duration and retry count, with no validation.
 */
using System.CodeDom.Compiler;

internal sealed class JobOptions
{
    public string? Title { get; set; }
    public long Duration { get; set; }
    public int Retries { get; set; }
}
