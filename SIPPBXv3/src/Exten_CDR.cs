/*
 * Stores one call as seen from a single extension and writes it as a nineteen-column text line or
 * as an INSERT into cdr_exten. SaveToDB calls GetSQLStr when dbType is zero or more and
 * GetSQLiteStr when it is -1, then executes the filled command. It logs a bad row count or an
 * exception through GTAPIEnv.g_Env when that object exists. The stored call direction is worked
 * out relative to exten_name rather than taken from the inbound flag alone.
 */
using System;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.Windows;
using System.Data.OleDb;
using GTAPIASM;

namespace SIPPBXv3
{
	public class Exten_CDR
	{
		public string exten_name;			/*!< 내선번호 */
		public int connected;				/*!< 연결여부 */
		public string caller;				/*!< 발신번호 */
		public string callee;				/*!< 수신번호 */
		public string start_time;			/*!< 시작시간 */
		public string end_time;				/*!< 종료시간 */
		public string acd_name;				/*!< 호출센터 이름 */
		public string acd_in_time;			/*!< 호출센터 진입 시간 */
		public string acd_out_time;			/*!< 호출센터를 떠난 시간 */
		public string acd_to_exten;			/*!< 호출센터가 연결한 번호 */
		public string acd_to_agent;			/*!< 호출센터에서 찾은 Agent Name */

		public string record_file;			/*!< 녹음파일명 */
		public bool do_convert;				/*!< 녹음파일 변환여부 */
		public string unique_call_id;		/**< uuid */
		public bool inbound;			/**< call direction */
		public bool transferred;		/**< 호전환 인지 */
		public string discReason;              // 접속종료원인
		public string hangupParty;              // 통화 끊은쪽
		/// <summary>
		/// Defaults to -1 and is written only to the text line's Channel column.
		/// </summary>
		public int chan_id;

		/// <summary>
		/// Fills the text line's Trunk column; the cdr_exten INSERT has no column for it.
		/// </summary>
		public string sipAcct;

		public Exten_CDR()
		{
			exten_name = "";
			connected = 0;
			caller = "";
			callee = "";
			start_time = "";
			end_time = "";
			acd_name = "";
			acd_in_time = "";
			acd_out_time = "";
			acd_to_exten = "";
			acd_to_agent = "";
			record_file = "";
			do_convert = true;
			unique_call_id = "";
			inbound = true;
			transferred = false;
			discReason = "";
			hangupParty = "";
			chan_id = -1;
			sipAcct = "";

		}


		/// <summary>
		/// Order must match GetTxtCDR. The extension comes first and UniqueID second, unlike the
		/// other record types' text lines.
		/// </summary>
		public static string GetTxtHeader()
		{//eXt, UniqueID, connected, caller, callee, start_time, end_time
			//acd_name, acd_in_time, acd_out_time, acd_to_exten, acd_to_agent, record_file
			return "Exten, UniqueID, Connected, Caller, Called, StartTime, EndTime, ACDName, ACDInTime, ACDOutTime, ACDToExten, ACDToAgent, RecordFile"
				+ ", Channel, InOrOut, Transferred, DiscReason, Trunk, HangupParty";
		}

		public string GetTxtCDR()
		{
			string cdr = exten_name + ",";
			cdr += unique_call_id + "," + connected.ToString() + ",";
			cdr += caller + ",";
			cdr += callee + ",";
			cdr += start_time + ",";
			cdr += end_time + ",";
			cdr += acd_name + ",";
			cdr += acd_in_time + ",";
			cdr += acd_out_time + ",";
			cdr += acd_to_exten + ",";
			cdr += acd_to_agent + ",";
			cdr += record_file + ",";
			cdr += chan_id.ToString() + ",";
			cdr += inbound ? "I," : "O,";
			cdr += transferred ? "Y," : "N,";
			cdr += "'" + discReason + "',";
			cdr += sipAcct + ",";
			cdr += "'" + hangupParty + "'";


			return cdr;
		}
		/// <summary>
		/// Unlike the ACD record, start_time and end_time are always bound here, so an empty time
		/// is stored as an empty string, not NULL. Only the two ACD times fall back to NULL when
		/// empty.
		/// </summary>
		public void GetSQLiteStr(SQLiteCommand cmd)
		{
			string sqlstr = "INSERT INTO cdr_exten(Extension, Connected, Caller, Callee, StartTime, EndTime, ACD_Name, ACD_In_Time, ACD_Out_Time, ACD_To_Exten, ACD_To_Agent, RecordFile, CallID, CallDir, Transferred, DiscReason, HangupParty) VALUES(";
			sqlstr += "@exten_name, ";
			// Connected is inlined as integer text rather than bound.
			sqlstr += connected.ToString() + ", ";
			sqlstr += "@caller, ";
			sqlstr += "@callee, ";
			sqlstr += "@start_time, ";
			sqlstr += "@end_time, ";
			sqlstr += "@acd_name, ";
			if (acd_in_time.Length > 0)
				sqlstr += "@acd_in_time, ";
			else
				sqlstr += "NULL, ";

			if (acd_out_time.Length > 0)
				sqlstr += "@acd_out_time, ";
			else
				sqlstr += "NULL, ";

			sqlstr += "@acd_to_exten, ";
			sqlstr += "@acd_to_agent, ";

			sqlstr += "@record_file, ";
			sqlstr += "@unique_call_id, ";

			// CallDir is judged from the extension's side: 1 when it placed the call and 0 when it
			// received it. The inbound flag decides only when exten_name matches neither number.
			// For example, exten_name 1001 with caller 1001 gives 1 even if inbound is true. Exten
			// 1002 with caller 1001 and callee 2000 falls through to inbound, which gives 0. If
			// exten_name equals both numbers, the caller test wins.
			if (exten_name == caller)
			{
				sqlstr += "1, ";
			}
			else if (exten_name == callee)
			{
				sqlstr += "0, ";
			}
			else if (inbound)
				sqlstr += "0, ";
			else sqlstr += "1, ";

			if (transferred)
				sqlstr += "1, ";
			else sqlstr += "0, ";

			sqlstr += "@discReason, @hangupParty)";

			cmd.CommandTimeout = 3;
			cmd.CommandText = sqlstr;

			cmd.Parameters.AddWithValue("@exten_name", exten_name);
			cmd.Parameters.AddWithValue("@caller", caller);
			cmd.Parameters.AddWithValue("@callee", callee);
			cmd.Parameters.AddWithValue("@start_time", start_time);
			cmd.Parameters.AddWithValue("@end_time", end_time);
			cmd.Parameters.AddWithValue("@acd_name", acd_name);
			cmd.Parameters.AddWithValue("@acd_in_time", acd_in_time);
			cmd.Parameters.AddWithValue("@acd_out_time", acd_out_time);
			cmd.Parameters.AddWithValue("@acd_to_exten", acd_to_exten);
			cmd.Parameters.AddWithValue("@acd_to_agent", acd_to_agent);
			cmd.Parameters.AddWithValue("@record_file", record_file);
			cmd.Parameters.AddWithValue("@unique_call_id", unique_call_id);

			// Cuts discReason to 256 characters and hangupParty to 250. The fields are changed in
			// place, so a later text line shows the shortened values.
			if (discReason.Length > 256)
				discReason = discReason.Substring(0, 256);
			cmd.Parameters.AddWithValue("@discReason", discReason);

			if (hangupParty.Length > 250)
				hangupParty = hangupParty.Substring(0, 250);
			cmd.Parameters.AddWithValue("@hangupParty", hangupParty);
		}

		/// <summary>
		/// Mirrors GetSQLiteStr for a SQL Server command, including the direction rule and the
		/// truncation; edit both together.
		/// </summary>
		public void GetSQLStr(SqlCommand cmd)
		{
			string sqlstr = "INSERT INTO cdr_exten(Extension, Connected, Caller, Callee, StartTime, EndTime, ACD_Name, ACD_In_Time, ACD_Out_Time, ACD_To_Exten, ACD_To_Agent, RecordFile, CallID, CallDir, Transferred, DiscReason, HangupParty) VALUES(";
			sqlstr += "@exten_name, ";
			sqlstr += connected.ToString() + ", ";
			sqlstr += "@caller, ";
			sqlstr += "@callee, ";
			sqlstr += "@start_time, ";
			sqlstr += "@end_time, ";
			sqlstr += "@acd_name, ";
			if (acd_in_time.Length > 0)
				sqlstr += "@acd_in_time, ";
			else
				sqlstr += "NULL, ";

			if (acd_out_time.Length > 0)
				sqlstr += "@acd_out_time, ";
			else
				sqlstr += "NULL, ";

			sqlstr += "@acd_to_exten, ";
			sqlstr += "@acd_to_agent, ";

			sqlstr += "@record_file, ";
			sqlstr += "@unique_call_id, ";

			if (exten_name == caller)
			{
				sqlstr += "1, ";
			}
			else if (exten_name == callee)
			{
				sqlstr += "0, ";
			}
			else if (inbound)
				sqlstr += "0, ";
			else sqlstr += "1, ";

			if (transferred)
				sqlstr += "1, ";
			else sqlstr += "0, ";

			sqlstr += "@discReason, @hangupParty)";

			cmd.CommandTimeout = 3;
			cmd.CommandText = sqlstr;

			cmd.Parameters.AddWithValue("@exten_name", exten_name);
			cmd.Parameters.AddWithValue("@caller", caller);
			cmd.Parameters.AddWithValue("@callee", callee);
			cmd.Parameters.AddWithValue("@start_time", start_time);
			cmd.Parameters.AddWithValue("@end_time", end_time);
			cmd.Parameters.AddWithValue("@acd_name", acd_name);
			cmd.Parameters.AddWithValue("@acd_in_time", acd_in_time);
			cmd.Parameters.AddWithValue("@acd_out_time", acd_out_time);
			cmd.Parameters.AddWithValue("@acd_to_exten", acd_to_exten);
			cmd.Parameters.AddWithValue("@acd_to_agent", acd_to_agent);
			cmd.Parameters.AddWithValue("@record_file", record_file);
			cmd.Parameters.AddWithValue("@unique_call_id", unique_call_id);

			if (discReason.Length > 256)
				discReason = discReason.Substring(0, 256);
			cmd.Parameters.AddWithValue("@discReason", discReason);

			if (hangupParty.Length > 250)
				hangupParty = hangupParty.Substring(0, 250);
			cmd.Parameters.AddWithValue("@hangupParty", hangupParty);
		}
		/// <summary>
		/// Returns true only for exactly one affected row. A row count other than one logs the
		/// statement text, and an exception logs its full text. Both are logged at level 1 through
		/// GTAPIEnv.g_Env when it is set, and both return false. A null db_set, a null connection
		/// or a dbType below -1 returns false with nothing logged.
		/// </summary>
		public bool SaveToDB(DBServerSetting db_set)
		{
			if (db_set != null)
			{
				if (db_set.dbType >= 0)
				{
					if (db_set.myConn != null)
					{
						try
						{
							SqlCommand cmd = db_set.myConn.CreateCommand();
							cmd.CommandTimeout = 3;
							GetSQLStr(cmd);
							if (cmd.ExecuteNonQuery() == 1)
								return true;
							else
							{
								// The logged CommandText holds placeholders such as @caller, not
								// the bound values.
								if (GTAPIEnv.g_Env != null)
									GTAPIEnv.g_Env.LOG_Trace(1, "Save Extension CDR DB error:" + cmd.CommandText);
								return false;
							}
						}
						catch(Exception ee)
						{
							if (GTAPIEnv.g_Env != null)
								GTAPIEnv.g_Env.LOG_Trace(1, ee.ToString());
							return false;
						}
					}
				}
				else if (db_set.dbType == -1)
				{
					if (db_set.sqliteConn != null)
					{
						try
						{
							SQLiteCommand cmd = db_set.sqliteConn.CreateCommand();
							cmd.CommandTimeout = 3;
							GetSQLiteStr(cmd);
							if (cmd.ExecuteNonQuery() == 1)
								return true;
							else
							{
								if (GTAPIEnv.g_Env != null)
									GTAPIEnv.g_Env.LOG_Trace(1, "Save Extension CDR DB error:" + cmd.CommandText);
								return false;
							}
						}
						catch (Exception ee)
						{
							if (GTAPIEnv.g_Env != null)
								GTAPIEnv.g_Env.LOG_Trace(1, ee.ToString());
							return false;
						}
					}
				}
			}

			return false;
		}
	}

}
