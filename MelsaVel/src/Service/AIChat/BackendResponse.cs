/*
 * A result wrapper: OnOk sets Ok, code 200 and the payload, while OnFail clears Ok and records the
 * given code and message, leaving Obj at its type's default.
 */
using System.Diagnostics.CodeAnalysis;

namespace MelsaVel.Source.Service.AIChat;

public class BackendResponse<T>
{
    [SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "<Pending>")]
    public static BackendResponse<T> OnOk(T obj) => new() { Ok = true, Code = 200, Obj = obj };

    [SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "<Pending>")]
    public static BackendResponse<T> OnFail(int code, string msg) => new() { Ok = false, Code = code, Message = msg };

    public bool Ok { get; set; }
    public int Code { get; set; }
    public string Message { get; set; } = "";
    public T Obj { get; set; }
}
