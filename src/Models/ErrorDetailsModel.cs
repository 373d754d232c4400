/*
 * Holds an error code, source and message; ToString serializes the whole object to JSON with
 * System.Text.Json.
 */
namespace iDeal.Api.Models;
using System.Text.Json;

public class ErrorDetailsModel
{
    public int ErrorCode { get; set; }
    public string? ErrorSource { get; set; }
    public string? ErrorMessage { get; set; }

    public override string ToString()
    {
        return JsonSerializer.Serialize(this);
    }
}
