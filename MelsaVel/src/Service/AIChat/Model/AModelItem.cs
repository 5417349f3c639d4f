/*
 * Holds one entry of a model list: its id, object label, owner and creation value.
 */
namespace MelsaVel.Source.Service.AIChat.Model;

public class AModelItem
{
    public long Created { get; set; }
    
    public string Id { get; set; } = string.Empty;

    public string Object { get; set; } = string.Empty;

    public string OwnedBy { get; set; } = string.Empty;
}
