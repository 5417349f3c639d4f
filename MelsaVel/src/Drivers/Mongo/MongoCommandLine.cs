/*
 * Declares value kinds, where Missing is set to -1 so that Null becomes the default 0, and three
 * edit sources.
 */
namespace MelsaVel.Source.Drivers.Mongo;

internal enum MongoValueKind
{
    Missing = -1,
    Null,
    Bool,
    Number,
    String,
    Array,
    Object,
    Constant
}
internal enum MongoEditSource
{
    TypedDocumentEdit,
    LegacyTextEdit,
    HistoryRestore
}
