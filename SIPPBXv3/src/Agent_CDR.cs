/*
 * Records one agent log event and writes it either as a four-column text line or as an INSERT into
 * cdr_agent. The event holds a code, an action number, a time, an extension and three extra
 * parameters. SaveToDB chooses SQL Server or SQLite from db_set.dbType and calls the matching
 * builder, which fills the command it is given. The three param fields reach only the database,
 * not the text line.
 */
using System.Data.SQLite;
using System.Data.SqlClient;
using System.Windows;
using System.Data.OleDb;


namespace SIPPBXv3
{
	public class Agent_CDR
	{
		public string agent_code;
		/// <summary>
		/// Written as its number, both in the text line and inlined in the SQL text, rather than
		/// bound as a parameter.
		/// </summary>
		public short agent_log_action;
		public string agent_log_time;
		public string agent_log_exten;
		public string param1;
		public string param2;
		public string param3;

		public Agent_CDR()
		{
			agent_code = "";
			agent_log_action = 0;
			agent_log_time = "";
			agent_log_exten = "";
			param1 = "";
			param2 = "";
			param3 = "";
		}

		/// <summary>
		/// These four names match GetTxtCDR's four values; param1 to param3 have no text columns.
		/// </summary>
		public static string GetTxtHeader()
		{
			return "AgentCode, AgentLogIn, Time, Extension";
		}

		public string GetTxtCDR()
		{
			string cdr = "";
			cdr += agent_code + ",";
			cdr += agent_log_action.ToString() + ",";
			cdr += agent_log_time + ",";
			cdr += agent_log_exten;

			return cdr;
		}

		/// <summary>
		/// Sets the INSERT text and adds six named parameters. Action is the only value written
		/// straight into the SQL text, for example action 2 appends "2, ".
		/// </summary>
		public void GetSQLiteStr(SQLiteCommand cmd)
		{
			string sqlstr = "INSERT INTO cdr_agent(AgentCode, Action, LogTime, Extension, Param1, Param2, Param3) VALUES(";
			sqlstr += "@agent_code, ";
			sqlstr += agent_log_action.ToString() + ", ";
			sqlstr += "@agent_log_time, ";
			sqlstr += "@agent_log_exten, ";
			sqlstr += "@param1, ";
			sqlstr += "@param2, ";
			sqlstr += "@param3)";

			cmd.CommandText = sqlstr;
			cmd.CommandTimeout = 3;

			cmd.Parameters.AddWithValue("@agent_code", agent_code);
			cmd.Parameters.AddWithValue("@agent_log_time", agent_log_time);
			cmd.Parameters.AddWithValue("@agent_log_exten", agent_log_exten);
			cmd.Parameters.AddWithValue("@param1", param1);
			cmd.Parameters.AddWithValue("@param2", param2);
			cmd.Parameters.AddWithValue("@param3", param3);
		}
		/// <summary>
		/// Same statement and parameters as GetSQLiteStr, for a SQL Server command; keep the two in
		/// step.
		/// </summary>
		public void GetSQLStr(SqlCommand cmd)
		{
			string sqlstr = "INSERT INTO cdr_agent(AgentCode, Action, LogTime, Extension, Param1, Param2, Param3) VALUES(";
			sqlstr += "@agent_code, ";
			sqlstr += agent_log_action.ToString() + ", ";
			sqlstr += "@agent_log_time, ";
			sqlstr += "@agent_log_exten, ";
			sqlstr += "@param1, ";
			sqlstr += "@param2, ";
			sqlstr += "@param3)";

			cmd.CommandText = sqlstr;
			cmd.CommandTimeout = 3;

			cmd.Parameters.AddWithValue("@agent_code", agent_code);
			cmd.Parameters.AddWithValue("@agent_log_time", agent_log_time);
			cmd.Parameters.AddWithValue("@agent_log_exten", agent_log_exten);
			cmd.Parameters.AddWithValue("@param1", param1);
			cmd.Parameters.AddWithValue("@param2", param2);
			cmd.Parameters.AddWithValue("@param3", param3);
		}
		/// <summary>
		/// Returns true only when exactly one row is inserted. dbType zero or more uses the SQL
		/// Server connection and -1 uses SQLite; any other case returns false. Exceptions from
		/// ExecuteNonQuery are not caught and reach the caller.
		/// </summary>
		public bool SaveToDB(DBServerSetting db_set)
		{
			if (db_set != null)
			{
				if (db_set.dbType >= 0)
				{
					if (db_set.myConn != null)
					{
						SqlCommand cmd = db_set.myConn.CreateCommand();
						cmd.CommandTimeout = 3;
						GetSQLStr(cmd);
						if (cmd.ExecuteNonQuery() == 1)
							return true;
						else return false;
					}
				}
				else if (db_set.dbType == -1)
				{
					if (db_set.sqliteConn != null)
					{
						SQLiteCommand cmd = db_set.sqliteConn.CreateCommand();
						cmd.CommandTimeout = 3;
						GetSQLiteStr(cmd);
						if (cmd.ExecuteNonQuery() == 1)
							return true;
						else return false;
					}
				}
			}

			return false;
		}
	}
}
