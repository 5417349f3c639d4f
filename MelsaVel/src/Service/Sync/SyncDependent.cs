/*
 * Value record tying an object to a kind and to the object it depends on; equality compares all
 * four fields.
 */
using System;

namespace MelsaVel.Source.Service.Sync;

internal readonly record struct SyncDependent(SyncObjectName Object, string Kind, SyncObjectName DependsOn, bool ExistsInSource);
