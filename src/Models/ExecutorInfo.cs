/*
 * Free-text fields naming the people and notes attached to a run and its report.
 */
namespace ApiConnectivityCheck.Models;

public sealed class ExecutorInfo
{
    public string CustomerName { get; set; } = "";

    public string CustomerContactName { get; set; } = "";

    public string LorvofenPerson { get; set; } = "";

    public string Memo { get; set; } = "";
}
