/*
 * Holds a model-list reply: an object label and its list of model entries.
 */
using System.Collections.Generic;

namespace MelsaVel.Source.Service.AIChat.Model;

public class AIModelsResponse
{
    public string Object { get; set; } = string.Empty;
    
    public List<AModelItem> Data { get; set; } = [];
}
