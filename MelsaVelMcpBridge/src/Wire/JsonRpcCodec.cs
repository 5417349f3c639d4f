/*
 * Encodes and decodes JSON-RPC messages by delegating to JsonRpcMessage, and frames an encoded
 * message as a single line by appending a '\n' byte.
 */
using System;

namespace MelsaVel.Source.MCP.Wire
{
    public static class JsonRpcCodec
    {
        public static byte[] Encode(JsonRpcMessage message)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message");
            }
            return message.Encode();
        }

        public static JsonRpcMessage Decode(byte[] data)
        {
            return JsonRpcMessage.Decode(data);
        }

        public static JsonRpcMessage Decode(ArraySegment<byte> data)
        {
            return JsonRpcMessage.Decode(data);
        }

        /// <summary>
        /// Appends one line-feed byte after the encoded message, so a 30-byte message becomes 31
        /// bytes.
        /// </summary>
        public static byte[] EncodeLine(JsonRpcMessage message)
        {
            byte[] body = Encode(message);
            byte[] line = new byte[body.Length + 1];
            Buffer.BlockCopy(body, 0, line, 0, body.Length);
            line[body.Length] = (byte)'\n';
            return line;
        }
    }
}
