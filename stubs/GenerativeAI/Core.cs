// Stands in for Google_GenerativeAI's function-tool contract (GenerativeAI.Core), which no registry
// here serves: a tool the model may call, and how a model handles those calls.
using System.Threading;
using System.Threading.Tasks;
using GenerativeAI.Types;

namespace GenerativeAI.Core
{
    public interface IFunctionTool
    {
        /// <summary>The declarations sent to the model.</summary>
        Tool AsTool();

        Task<FunctionResponse> CallAsync(FunctionCall functionCall, CancellationToken cancellationToken);

        bool IsContainFunction(string name);
    }

    public class FunctionCallingBehaviour
    {
        /// <summary>Whether the tools are sent with each request.</summary>
        public bool FunctionEnabled { get; set; }

        /// <summary>Whether a call the model asks for is run through the tool.</summary>
        public bool AutoCallFunction { get; set; }

        /// <summary>Whether the tool's response is sent back to the model, which then goes on.</summary>
        public bool AutoReplyFunction { get; set; }

        /// <summary>Whether a call of an unknown function is answered with an error instead of failing.</summary>
        public bool AutoHandleBadFunctionCalls { get; set; }
    }
}
