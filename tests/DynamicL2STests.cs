/*
 * Runs DynamicL2S against the PostgreSQL database named by DYNAMICL2S_TEST_DB. It checks argument
 * validation, the runtime compilation of class text, and how a table's columns map to a generated
 * entity type in namespace cseval. Tests that create tables open the connection only to run their
 * DDL and close it again before calling L2SClassObject.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Linq.Mapping;
using System.IO;
using System.Reflection;
using Npgsql;
using Xunit;

public class DynamicL2STests
{
    // The test command starts a throwaway PostgreSQL server and hands its connection string here.
    static readonly string Db = Environment.GetEnvironmentVariable("DYNAMICL2S_TEST_DB");

    [Fact]
    public void ArgumentProblemsThrowOneExceptionBeforeOpening()
    {
        // A null connection and an empty name give a single exception whose message names both
        // problems.
        var both = Assert.Throws<Exception>(() => DynamicL2S.L2SClassObject(null, ""));
        Assert.Contains("Invalid connection object", both.Message);
        Assert.Contains("Invalid table name", both.Message);

        using (var conn = new NpgsqlConnection(Db))
        {
            // The exact message, with its trailing newline, shows one line per problem, and the
            // connection is still closed, so the name is rejected before anything is opened.
            var bad = Assert.Throws<Exception>(() => DynamicL2S.L2SClassObject(conn, "orders; drop table x"));
            Assert.Equal("Invalid table name\n", bad.Message);
            Assert.Equal(ConnectionState.Closed, conn.State);
        }
    }

    [Fact]
    public void TxtToClassCompilesClassTextOrReturnsNullWithTheFirstError()
    {
        // The class text ends up in namespace cseval, and the returned object is an instance, so
        // Bar already holds its initializer value.
        object foo = DynamicL2S.TxtToClass("public class Foo\n{\npublic int Bar = 7;\n}\n");
        Assert.Equal("cseval.Foo", foo.GetType().FullName);
        Assert.Equal(7, foo.GetType().GetField("Bar").GetValue(foo));

        // A compile failure is reported on Console.Out with a null result, so output is captured
        // and the original writer is restored even if the assertion fails.
        var console = new StringWriter();
        TextWriter old = Console.Out;
        Console.SetOut(console);
        try { Assert.Null(DynamicL2S.TxtToClass("public class Broken\n{\nMissingType m;\n}\n")); }
        finally { Console.SetOut(old); }
        Assert.Contains("MissingType", console.ToString());
    }

    [Fact]
    public void L2SClassObjectMapsATableToANotifyingEntity()
    {
        var conn = new NpgsqlConnection(Db);
        conn.Open();
        new NpgsqlCommand("DROP TABLE IF EXISTS l2s_orders; CREATE TABLE l2s_orders (id integer PRIMARY KEY, "
            + "name varchar(40) NOT NULL, total numeric, placed timestamp)", conn).ExecuteNonQuery();
        conn.Close();

        object order = DynamicL2S.L2SClassObject(conn, "l2s_orders");
        Type t = order.GetType();
        Assert.Equal("cseval.l2s_orders", t.FullName);
        Assert.Equal("l2s_orders", t.GetCustomAttribute<TableAttribute>().Name);
        Assert.Equal(typeof(int), t.GetProperty("id").PropertyType);
        Assert.Equal(typeof(string), t.GetProperty("name").PropertyType);
        // Nullable columns become nullable value types, while the primary key id maps to plain int
        // and its DbType gains NOT NULL.
        Assert.Equal(typeof(decimal?), t.GetProperty("total").PropertyType);
        Assert.Equal(typeof(DateTime?), t.GetProperty("placed").PropertyType);
        var key = t.GetProperty("id").GetCustomAttribute<ColumnAttribute>();
        Assert.Equal("integer NOT NULL", key.DbType);
        Assert.True(key.IsPrimaryKey);
        foreach (string column in new[] { "name", "total", "placed" })
            Assert.False(t.GetProperty(column).GetCustomAttribute<ColumnAttribute>().IsPrimaryKey);

        // A real change raises PropertyChanging before PropertyChanged, and setting an equal value
        // raises neither.
        var seen = new List<string>();
        ((INotifyPropertyChanging)order).PropertyChanging += (s, e) => seen.Add("changing");
        ((INotifyPropertyChanged)order).PropertyChanged += (s, e) => seen.Add("changed " + e.PropertyName);
        t.GetProperty("total").SetValue(order, 9.5m);
        Assert.Equal(new[] { "changing", "changed total" }, seen);
        seen.Clear();
        t.GetProperty("total").SetValue(order, 9.5m);
        Assert.Empty(seen);
    }

    [Fact]
    public void L2SClassObjectMapsNamesThatAreNoPlainCSharpIdentifiers()
    {
        var conn = new NpgsqlConnection(Db);
        conn.Open();
        // A column named like its table becomes property classes1, a space becomes an underscore,
        // the keyword class keeps its name, and bytea maps to byte[].
        new NpgsqlCommand("DROP TABLE IF EXISTS classes, event; CREATE TABLE classes (classes integer, "
            + "\"order date\" date, \"class\" text, photo bytea); CREATE TABLE event (id integer)", conn).ExecuteNonQuery();
        conn.Close();

        Type t = DynamicL2S.L2SClassObject(conn, "classes").GetType();
        Assert.Equal("cseval.classes", t.FullName);
        Assert.Equal("classes", t.GetProperty("classes1").GetCustomAttribute<ColumnAttribute>().Name);
        Assert.Equal("order date", t.GetProperty("order_date").GetCustomAttribute<ColumnAttribute>().Name);
        Assert.Equal(typeof(string), t.GetProperty("class").PropertyType);
        Assert.Equal(typeof(byte[]), t.GetProperty("photo").PropertyType);
        // The keyword event also survives as a type name.
        Assert.Equal("cseval.event", DynamicL2S.L2SClassObject(conn, "event").GetType().FullName);
    }
}
