// Stands in for CSRedis's RedisRole, which no registry here serves: the reply of ROLE, whose first
// item names the node's role ("master", "slave" or "sentinel").
namespace CSRedis;

public class RedisRole
{
    public string RoleName { get; private set; }

    internal RedisRole(string roleName)
    {
        RoleName = roleName;
    }
}
