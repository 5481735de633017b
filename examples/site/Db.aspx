<%@ Page Language="C#" %>
<%@ Import Namespace="MySqlConnector" %>
<%
    // ?slow=1 runs a statement slower than the slow-SQL threshold, ?fail=1 one that fails.
    string sql = Request.QueryString["fail"] != null ? "SELECT missing FROM orders"
        : Request.QueryString["slow"] != null ? "SELECT id, SLEEP(0.6) FROM orders WHERE total > 10 UNION SELECT 0, SLEEP(0.6)"
        : "SELECT id, total FROM orders WHERE total > 10";
    using (MySqlConnection connection = new MySqlConnection(System.Configuration.ConfigurationManager.AppSettings["db"]))
    {
        connection.Open();
        new MySqlCommand("CREATE TABLE IF NOT EXISTS orders (id INT PRIMARY KEY, total INT)", connection).ExecuteNonQuery();
        MySqlCommand command = new MySqlCommand(sql, connection);
        // The profiler's part: the command's execution is wrapped by the DbCommand hook.
        object hook = JalveRel.Hook.DB.DbCommand.Enter("MySqlConnector.MySqlCommand::ExecuteReader", "", new object[] { command });
        int rows = 0;
        try
        {
            using (MySqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read()) rows++;
            }
            if (hook != null) ((JalveRel.Hook.DB.DbCommand)hook).Leave((object)null);
        }
        catch (Exception ex)
        {
            if (hook != null) ((JalveRel.Hook.DB.DbCommand)hook).Leave(ex);
            Response.Write("failed: " + Server.HtmlEncode(ex.Message) + "<br>");
        }
        Response.Write("rows: " + rows);
    }
%>
