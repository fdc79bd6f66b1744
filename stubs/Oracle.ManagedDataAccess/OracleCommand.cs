// Plain stand-in for Oracle.ManagedDataAccess.Client.OracleCommand. SensorPulse only tests a command
// for this type (to pick ':' parameter names); no instance can exist, as no connection ever opens.
using System.Data.Common;

namespace Oracle.ManagedDataAccess.Client
{
    public abstract class OracleCommand : DbCommand
    {
    }
}
