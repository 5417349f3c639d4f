// Stands in for CSRedis's RedisSubscriptionChannel and RedisSubscriptionMessage, which no registry
// here serves. Only the event-args files of src/CSRedis name them, and nothing reads them, so they
// carry no members.
namespace CSRedis;

public class RedisSubscriptionChannel
{
}

public class RedisSubscriptionMessage
{
}
