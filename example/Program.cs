using System;
using System.Data.Linq.Mapping;
using System.Linq;
using System.Reflection;
using Npgsql;

/// <summary>
/// Maps a PostgreSQL table to a generated LINQ to SQL entity and lists its mapped properties.
/// Arguments: a connection string and a table name.
/// </summary>
class Program
{
    static void Main(string[] args)
    {
        object entity = DynamicL2S.L2SClassObject(new NpgsqlConnection(args[0]), args[1]);
        Console.WriteLine(entity.GetType().FullName);

        object properties = entity.GetType().GetProperties();
        var keys = properties.Where(p => Column(p).IsPrimaryKey).ToList();
        foreach (object line in properties.Select(p => ((PropertyInfo)p).PropertyType + " " + ((PropertyInfo)p).Name
            + ": DbType = \"" + Column(p).DbType + "\", IsPrimaryKey = " + keys.Contains(p)))
            Console.WriteLine(line);
    }

    static ColumnAttribute Column(object property)
    {
        return ((PropertyInfo)property).GetCustomAttribute<ColumnAttribute>();
    }
}
