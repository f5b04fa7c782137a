/*
 * Pairs a numeric code with a message for API error lists.
 */
namespace MivoRia.Hawk.Agent.Service.Api.Models
{
  public class ErrorEntry {
    public int code { get; set; }
    public string message { get; set; }

    public ErrorEntry() {}
  }
}
