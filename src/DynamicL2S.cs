using System;
using System.Data;  //for db class usage
using System.Text;
using System.CodeDom.Compiler;
using System.Reflection;
using Microsoft.CSharp;
using System.Linq;



/// <summary>
/// This Class provides the methods to create dynamically L2S class object from a valid database connection object and specified tablename.
/// </summary>
public class DynamicL2S
{
    /// <summary>
    /// This method returns a L2S class object mapped to the specified db table.
    /// </summary>
    /// <param name="oconn">Valid IDbConnection object</param>
    /// <param name="table">Table name</param>
    /// <returns>L2S Class object</returns>
    public static object L2SClassObject(IDbConnection oconn, string table)
    {
        // Collects every argument problem first so a single exception reports all of them
        // together.
        string msg = "";
        if (oconn == null) msg += "Invalid connection object\n";
        if (string.IsNullOrEmpty(table)) msg += "Invalid table name\n";
        else if (table != null && !System.Text.RegularExpressions.Regex.IsMatch(table, @"^[A-Za-z_][A-Za-z0-9_]*$")) msg += "Invalid table name\n";
        // Any argument problem throws before the connection is opened.
        if (msg != "") throw new Exception(msg);

        //get structure of table
        DataTable dt = GetStructure(oconn, table);

        //Generate class string
        string sClass = GenerateLinqToSqlClass(table, dt);

        //create and return object on the fly
        object o = TxtToClass(sClass);
        return o;

    }

    /// <summary>
    /// Emits one private field, one OnXChanging/OnXChanged partial pair and one mapped property for
    /// each schema row, then wraps them in a class named after the table.
    /// </summary>
    private static string GenerateLinqToSqlClass(string table, DataTable dt)
    {
        StringBuilder sbFields = new StringBuilder("");
        StringBuilder sbMethods = new StringBuilder("");
        StringBuilder sbProperties = new StringBuilder("");

        foreach (DataRow dr in dt.Rows)
        {
            // The members take the column name made a C# identifier: a character that cannot stand
            // in one becomes '_', a leading digit gets a '_' before it, and a name equal to the
            // table's gets a '1', as a member may not share its class's name.
            string column = dr["ColumnName"].ToString();
            string name = System.Text.RegularExpressions.Regex.Replace(column, @"^(?=\d)|\W", "_");
            if (name == table) name += "1";

            //Fields generator
            StringBuilder fieldstr = new StringBuilder("");
            fieldstr.Append("private ");
            // Nullable value-type columns become System.Nullable<T>; strings are reference types
            // and already hold null, so they are never wrapped.
            if (dr["AllowDBNull"].ToString() == "True" && ((Type)dr["DataType"]).IsValueType) fieldstr.Append("System.Nullable<");
            fieldstr.Append(dr["DataType"].ToString());
            if (dr["AllowDBNull"].ToString() == "True" && ((Type)dr["DataType"]).IsValueType) fieldstr.Append(">");
            fieldstr.Append(" _");
            fieldstr.Append(name);
            fieldstr.Append(";\n");
            sbFields.Append(fieldstr.ToString());

            //Methods generator
            #region Methods generator
            //OnColumnChanging
            StringBuilder oncolumnchanging = new StringBuilder("");
            oncolumnchanging.Append("partial void On");
            oncolumnchanging.Append(name);
            oncolumnchanging.Append("Changing(");
            if (dr["AllowDBNull"].ToString() == "True" && ((Type)dr["DataType"]).IsValueType) oncolumnchanging.Append("System.Nullable<");
            oncolumnchanging.Append(dr["DataType"].ToString());
            if (dr["AllowDBNull"].ToString() == "True" && ((Type)dr["DataType"]).IsValueType) oncolumnchanging.Append(">");
            oncolumnchanging.Append(" value);\n");
            sbMethods.Append(oncolumnchanging.ToString());

            //OnColumnChanged
            StringBuilder oncolchanged = new StringBuilder("");
            oncolchanged.Append("partial void On");
            oncolchanged.Append(name);
            oncolchanged.Append("Changed();\n");
            sbMethods.Append(oncolchanged.ToString());


            #endregion

            //Properties generator
            #region Properties generator
            StringBuilder property = new StringBuilder("");
            // Storage points LINQ to SQL at the backing field, so the setter's change
            // notifications are bypassed when it loads rows.
            property.Append("[global::System.Data.Linq.Mapping.ColumnAttribute(Storage = \"_");
            property.Append(name);
            property.Append("\", DbType = \"");
            property.Append(dr["DataTypeName"].ToString());
            // For example, DataTypeName "int" with AllowDBNull False gives DbType = "int NOT
            // NULL".
            if (dr["AllowDBNull"].ToString() == "False") property.Append(" NOT NULL");
            property.Append("\"");
            if (name != column) property.Append(", Name = \"" + column + "\"");
            // IsKey is only filled in because the schema query runs with CommandBehavior.KeyInfo.
            if (dr["IsKey"].ToString() == "True") property.Append(", IsPrimaryKey = true");
            property.Append(")]\n");
            property.Append("public ");
            if (dr["AllowDBNull"].ToString() == "True" && ((Type)dr["DataType"]).IsValueType) property.Append("System.Nullable<");
            property.Append(dr["DataType"].ToString());
            if (dr["AllowDBNull"].ToString() == "True" && ((Type)dr["DataType"]).IsValueType) property.Append(">");
            property.Append(" ");
            // A name that is a C# keyword, e.g. class, stands as @class.
            property.Append(new CSharpCodeProvider().CreateEscapedIdentifier(name));
            property.Append("\n");
            property.Append("{\n");
            property.Append("get\n");
            property.Append("{\n");
            property.Append("return this._");
            property.Append(name);
            property.Append(";\n");
            property.Append("}\n");
            property.Append("set\n");
            property.Append("{\n");
            property.Append("if ((this._");
            property.Append(name);
            // The setter fires nothing when the new value equals the stored one, so assigning the
            // same value raises no events.
            property.Append(" != value))\n");
            property.Append("{\n");
            property.Append("this.On");
            property.Append(name);
            property.Append("Changing(value);\n");
            // PropertyChanging is raised before the field is written and PropertyChanged after it,
            // the order LINQ to SQL change tracking relies on.
            property.Append("this.SendPropertyChanging();\n");
            property.Append("this._");
            property.Append(name);
            property.Append(" = value;\n");
            property.Append("this.SendPropertyChanged(\"");
            property.Append(name);
            property.Append("\");\n");
            property.Append("this.On");
            property.Append(name);
            property.Append("Changed();\n");
            property.Append("}\n");
            property.Append("}\n");
            property.Append("}\n");
            sbProperties.Append(property.ToString());
            #endregion
        }

        //Complete class
        StringBuilder cls = new StringBuilder("");
        cls.Append("[global::System.Data.Linq.Mapping.TableAttribute(Name = \""+table+"\")]\n");
        // A table named like a C# keyword, e.g. event, gives the class @event.
        table = new CSharpCodeProvider().CreateEscapedIdentifier(table);
        // The table name is used directly as the class identifier, which is why it must match the
        // identifier-only pattern.
        cls.Append("public partial class " + table + " : INotifyPropertyChanging, INotifyPropertyChanged\n");
        cls.Append("{\n");
        // One shared empty-name args instance is reused for every PropertyChanging event.
        cls.Append("private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);\n");
        cls.Append(sbFields.ToString());
        cls.Append("#region Extensibility Method Definitions\n");
        cls.Append("partial void OnLoaded();\n");
        cls.Append("partial void OnValidate(System.Data.Linq.ChangeAction action);\n");
        cls.Append("partial void OnCreated();\n");
        cls.Append(sbMethods.ToString());
        cls.Append("#endregion\n");
        cls.Append("public " + table + "()\n");
        cls.Append("{\n");
        cls.Append("OnCreated();\n");
        cls.Append("}\n");
        cls.Append(sbProperties.ToString());
        cls.Append("public event PropertyChangingEventHandler PropertyChanging;\n");
        cls.Append("public event PropertyChangedEventHandler PropertyChanged;\n");
        cls.Append("protected virtual void SendPropertyChanging()\n");
        cls.Append("{\n");
        cls.Append("if ((this.PropertyChanging != null))\n");
        cls.Append("{\n");
        cls.Append("this.PropertyChanging(this, emptyChangingEventArgs);\n");
        cls.Append("}\n");
        cls.Append("}\n");
        cls.Append("protected virtual void SendPropertyChanged(String propertyName)\n");
        cls.Append("{\n");
        cls.Append("if ((this.PropertyChanged != null))\n");
        cls.Append("{\n");
        cls.Append("this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));\n");
        cls.Append("}\n");
        cls.Append("}\n");
        cls.Append("}\n");

        return cls.ToString();
    }

    /// <summary>
    /// Opens and closes the connection itself, so the caller must pass it in a closed state.
    /// </summary>
    private static DataTable GetStructure(IDbConnection oconn, string table)
    {
        DataTable dtschema = null;
        oconn.Open();

        // Closed in finally, so a failing query (a missing table, no rights) leaves it closed too.
        try
        {
            using (IDbCommand ocmd = oconn.CreateCommand())
            {
                // WHERE 1=0 returns no rows, so only column metadata is read.
                string sqlschema = "SELECT * FROM " + table + " WHERE 1=0";
                ocmd.CommandType = System.Data.CommandType.Text;
                ocmd.CommandText = sqlschema;
                using (IDataReader rdr = ocmd.ExecuteReader(System.Data.CommandBehavior.KeyInfo))
                {
                    dtschema = rdr.GetSchemaTable();
                    rdr.Close();
                }//reader using ends here
            }//command using ends here
        }
        finally
        {
            oconn.Close();
        }

        return dtschema;
    }


    /// <summary>
    /// This method converts a string class containing code to an executable generic object. 
    /// </summary>
    /// <param name="code">L2S class code</param>
    /// <returns>Dynamic L2S Class Object</returns>
    public static object TxtToClass(string code)
    {
        string tbl = "";

        string s = code;

        // Takes the first line containing "class " and keeps the last word before the colon, e.g.
        // "public partial class Orders : ..." gives "Orders".
        string str = s.Split('\n').First(r => r.Contains("class "));
        str = str.Split(':')[0];
        str = str.Trim();
        str = str.Split(' ')[str.Split(' ').Length - 1];
        str = str.Trim();
        // A keyword class name stands escaped, e.g. @event, but the type is named event.
        str = str.TrimStart('@');

        tbl = str;

        //Compile class code
        Microsoft.CSharp.CSharpCodeProvider cpd = new CSharpCodeProvider();
        System.CodeDom.Compiler.ICodeCompiler comp = cpd.CreateCompiler();

        System.CodeDom.Compiler.CompilerParameters cp = new CompilerParameters();
        cp.ReferencedAssemblies.Add("System.dll");
        cp.ReferencedAssemblies.Add("System.Xml.dll");
        cp.ReferencedAssemblies.Add("System.Data.dll");
        cp.ReferencedAssemblies.Add("System.Windows.Forms.dll");
        cp.ReferencedAssemblies.Add("System.Drawing.dll");
        cp.ReferencedAssemblies.Add("System.Core.dll");
        cp.ReferencedAssemblies.Add("System.Data.Linq.dll");
        cp.ReferencedAssemblies.Add("System.Xml.Linq.dll");

        // Referencing this assembly lets generated code use types defined here.
        cp.ReferencedAssemblies.Add(System.Reflection.Assembly.GetExecutingAssembly().Location);

        cp.CompilerOptions = "/t:library";
        cp.GenerateInMemory = true;

        StringBuilder sb = new StringBuilder("");
        sb.Append("using System;\n");
        sb.Append("using System.Xml;\n");
        sb.Append("using System.Data;\n");
        sb.Append("using System.Data.SqlClient;\n");
        sb.Append("using System.Windows.Forms;\n");
        sb.Append("using System.Drawing;\n");
        sb.Append("using System.Linq;\n");
        sb.Append("using System.ComponentModel;\n");
        // The generated type lives in the cseval namespace, which CreateInstance below relies on.
        sb.Append("namespace cseval{ \n");
        sb.Append(code);
        sb.Append("}\n");

        System.CodeDom.Compiler.CompilerResults cr = comp.CompileAssemblyFromSource(cp, sb.ToString());

        // Only the first compile error is written to the console; the caller just receives null.
        if (cr.Errors.Count > 0)
        {
            System.Console.WriteLine(cr.Errors[0].ErrorText);
            return null;
        }
        else
        {
            System.Reflection.Assembly a = cr.CompiledAssembly;
            // Needs a public parameterless constructor; the generated class always declares one.
            object o = a.CreateInstance("cseval." + tbl);
            return o;
        }
    }//end of TxtToClass
}//End of DynamicL2S class
