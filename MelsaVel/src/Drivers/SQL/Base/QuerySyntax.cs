/*
 * Declares two query syntaxes, seven query types and six JSON field types, and each enum defaults
 * to its first member.
 */
namespace MelsaVel.Source.Drivers.SQL.Base;

public enum QuerySyntax
{
    MongoShell,
    Command
}
public enum QueryType
{
    Data, Ping, Item, Database, Fetch, Editing, Info
}
internal enum TPJsonFieldType
{
    Null,
    Bool,
    Number,
    String,
    Array,
    Object
}
