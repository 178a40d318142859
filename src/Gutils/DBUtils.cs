/*
 * Runs SQL text or a stored procedure on the connection string named "ConnectionString" and
 * returns all its result sets in one DataSet, or null when anything fails. executeQuery is the
 * text form with no parameters.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace bratalix.Gutils
{
    public class DBUtils
    {
        private string connectionString = ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString;

        public DataSet executeQuery(string query)
        {
            return executeSP(false, query, new SqlParameter[0]);
        }

        public DataSet executeSP(bool isStoredProcedure, string commandText, SqlParameter[] parameters)
        {
            DataSet ds = new DataSet();
            try
            {
                using (SqlConnection con = new SqlConnection(connectionString))
                using (SqlCommand cmd = new SqlCommand(commandText, con))
                {
                    cmd.CommandType = isStoredProcedure ? CommandType.StoredProcedure : CommandType.Text;
                    if (parameters != null)
                    {
                        cmd.Parameters.AddRange(parameters);
                    }
                    // Fill opens and closes the connection itself.
                    new SqlDataAdapter(cmd).Fill(ds);
                    // Detaches the caller's SqlParameter objects from this command, since a
                    // parameter still held by one command cannot be added to another.
                    cmd.Parameters.Clear();
                }
            }
            catch (Exception)
            {
                return null;
            }
            return ds;
        }
    }
}
