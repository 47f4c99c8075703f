using System;
using System.Data;
using Npgsql;
using Xunit;

public class DynamicL2STests
{
    // The test command starts a throwaway PostgreSQL server and hands its connection string here.
    static readonly string Db = Environment.GetEnvironmentVariable("DYNAMICL2S_TEST_DB");

    [Fact]
    public void ArgumentProblemsThrowOneExceptionBeforeOpening()
    {
        var both = Assert.Throws<Exception>(() => DynamicL2S.L2SClassObject(null, ""));
        Assert.Contains("Invalid connection object", both.Message);
        Assert.Contains("Invalid table name", both.Message);

        using (var conn = new NpgsqlConnection(Db))
        {
            var bad = Assert.Throws<Exception>(() => DynamicL2S.L2SClassObject(conn, "orders; drop table x"));
            Assert.Equal("Invalid table name\n", bad.Message);
            Assert.Equal(ConnectionState.Closed, conn.State);
        }
    }
}
