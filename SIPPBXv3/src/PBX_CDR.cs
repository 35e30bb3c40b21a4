/*
 * Stores one whole call through the exchange and writes it three ways: a twenty-column text line,
 * a parameterized INSERT into cdr_pbx for SQL Server or SQLite, and a plain-text INSERT for
 * DTH_CallRecordMaster_TBR with values embedded as quoted literals. SaveToDB picks the database
 * path from db_set.dbType and reports failures through the env field, so env has to be assigned
 * for errors to be logged. Only this record carries IVR keys, a conference name and the original
 * caller and called numbers. The original numbers appear only in the DTH statement.
 */
using System;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.Windows;
using System.Data.OleDb;


namespace SIPPBXv3
{
	public class PBX_CDR
	{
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

		/// <summary>
		/// Read only by GetDTHSQLStr, together with org_called_id; neither the text line nor
		/// cdr_pbx stores them.
		/// </summary>
		public string org_caller_id;		/**< 원래 발신번호 */
		public string org_called_id;		/**< 원래 수신번호 */
		public string unique_call_id;		/**< uuid */
		public bool inbound;			/**< call direction */
		public bool transferred;		/**< 호전환 인지 */
		public string ivrKeys;
		public string discReason;              // 접속종료원인
		public string hangupParty;              // 통화 끊은쪽
		public string confName;
		/// <summary>
		/// FS에서 있는 값, API에서는 필요하면 연결해서 사용한다
		/// </summary>
		public GTSIPPBXEnv env;
		/// <summary>
		/// Defaults to -1 and appears only in the text line's Channel column.
		/// </summary>
		public int chan_id;

		/// <summary>
		/// Written to the text line's Trunk column; cdr_pbx has no column for it.
		/// </summary>
		public string sipAcct;

		public PBX_CDR()
		{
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
			org_caller_id = "";
			org_called_id = "";
			unique_call_id = "";
			inbound = true;
			transferred = false;
			ivrKeys = "";
			discReason = "";
			hangupParty = "";
			confName = "";
			env = null;

			chan_id = -1;
			sipAcct = "";
		}

		/// <summary>
		/// txt파일에 넣기 위한 header정보를 리턴한다.
		/// </summary>
		/// <returns></returns>
		public static string GetTxtHeader()
		{//UniqueID, connected, caller, callee, start_time, end_time
			//acd_name, acd_in_time, acd_out_time, acd_to_exten, acd_to_agent, record_file
			return "UniqueID, Connected, Caller, Called, StartTime, EndTime, ACDName, ACDInTime, ACDOutTime, ACDToExten, ACDToAgent, RecordFile"
				+ ", Channel, InOrOut, Transferred, IVRKeys, DiscReason, ConfName, Trunk, HangupParty";
		}
		/// <summary>
		/// CDR을 스트링으로 만들어서 리턴한다.
		/// </summary>
		/// <returns></returns>
		public string GetTxtCDR()
		{
			// Builds twenty values in header order. ivrKeys and discReason are wrapped in single
			// quotes, while confName, sipAcct and the final hangupParty are written bare. For
			// example, the line ends with 'keys','reason',room,trunk,party.
			string cdr = "";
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
			cdr += "'" + ivrKeys + "',";
			cdr += "'" + discReason + "',";
			cdr += confName + ",";
			cdr += sipAcct + ",";
			cdr += hangupParty;

			return cdr;
		}

		public void GetSQLiteStr(SQLiteCommand cmd)
		{
			string sqlstr = "INSERT INTO cdr_pbx(Connected, Caller, Callee, StartTime, EndTime, ACD_Name, ACD_In_Time, ACD_Out_Time, ACD_To_Exten, ACD_To_Agent, RecordFile, CallID, CallDir, Transferred, IVRKeys, DiscReason, ConfName, HangupParty) VALUES(";
			sqlstr += connected.ToString() + ", ";
			sqlstr += "@Caller, ";
			sqlstr += "@Callee, ";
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

			sqlstr += "@recordFile, ";
			sqlstr += "@unique_call_id, ";

			// CallDir 0 means inbound and 1 outbound; Transferred just after is 1 when true. Both
			// are literal numbers in the SQL text.
			if (inbound)
				sqlstr += "0, ";
			else sqlstr += "1, ";

			if (transferred)
				sqlstr += "1, ";
			else sqlstr += "0, ";

			sqlstr += "@ivrKeys, " +
				"@discReason, @confName, @hangupParty)";

			cmd.CommandTimeout = 3;
			cmd.CommandText = sqlstr;

			cmd.Parameters.AddWithValue("@Caller", caller);
			cmd.Parameters.AddWithValue("@Callee", callee);
			cmd.Parameters.AddWithValue("@start_time", start_time);
			cmd.Parameters.AddWithValue("@end_time", end_time);
			cmd.Parameters.AddWithValue("@acd_name", acd_name);
			cmd.Parameters.AddWithValue("@acd_in_time", acd_in_time);
			cmd.Parameters.AddWithValue("@acd_out_time", acd_out_time);
			cmd.Parameters.AddWithValue("@acd_to_exten", acd_to_exten);
			cmd.Parameters.AddWithValue("@acd_to_agent", acd_to_agent);
			cmd.Parameters.AddWithValue("@unique_call_id", unique_call_id);
			cmd.Parameters.AddWithValue("@ivrKeys", ivrKeys);

			cmd.Parameters.AddWithValue("@recordFile", record_file);
			// discReason is cut to 256 characters and hangupParty to 250. The fields themselves
			// change, which also affects any later GetTxtCDR output.
			if (discReason.Length > 256)
				discReason = discReason.Substring(0, 256);
			cmd.Parameters.AddWithValue("@discReason", discReason);
			cmd.Parameters.AddWithValue("@confName", confName);

			if (hangupParty.Length > 250)
				hangupParty = hangupParty.Substring(0, 250);
			cmd.Parameters.AddWithValue("@hangupParty", hangupParty);
		}

		/// <summary>
		/// Same statement, placeholders and truncation as GetSQLiteStr, for a SQL Server command;
		/// keep the two identical.
		/// </summary>
		public void GetSQLStr(SqlCommand cmd)
		{
			string sqlstr = "INSERT INTO cdr_pbx(Connected, Caller, Callee, StartTime, EndTime, ACD_Name, ACD_In_Time, ACD_Out_Time, ACD_To_Exten, ACD_To_Agent, RecordFile, CallID, CallDir, Transferred, IVRKeys, DiscReason, ConfName, HangupParty) VALUES(";
			sqlstr += connected.ToString() + ", ";
			sqlstr += "@Caller, ";
			sqlstr += "@Callee, ";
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

			sqlstr += "@recordFile, ";
			sqlstr += "@unique_call_id, ";

			if (inbound)
				sqlstr += "0, ";
			else sqlstr += "1, ";

			if (transferred)
				sqlstr += "1, ";
			else sqlstr += "0, ";

			sqlstr += "@ivrKeys, " +
				"@discReason, @confName, @hangupParty)";

			cmd.CommandTimeout = 3;
			cmd.CommandText = sqlstr;

			cmd.Parameters.AddWithValue("@Caller", caller);
			cmd.Parameters.AddWithValue("@Callee", callee);
			cmd.Parameters.AddWithValue("@start_time", start_time);
			cmd.Parameters.AddWithValue("@end_time", end_time);
			cmd.Parameters.AddWithValue("@acd_name", acd_name);
			cmd.Parameters.AddWithValue("@acd_in_time", acd_in_time);
			cmd.Parameters.AddWithValue("@acd_out_time", acd_out_time);
			cmd.Parameters.AddWithValue("@acd_to_exten", acd_to_exten);
			cmd.Parameters.AddWithValue("@acd_to_agent", acd_to_agent);
			cmd.Parameters.AddWithValue("@unique_call_id", unique_call_id);
			cmd.Parameters.AddWithValue("@ivrKeys", ivrKeys);

			cmd.Parameters.AddWithValue("@recordFile", record_file);
			if (discReason.Length > 256)
				discReason = discReason.Substring(0, 256);
			cmd.Parameters.AddWithValue("@discReason", discReason);
			cmd.Parameters.AddWithValue("@confName", confName);

			if (hangupParty.Length > 250)
				hangupParty = hangupParty.Substring(0, 250);
			cmd.Parameters.AddWithValue("@hangupParty", hangupParty);
		}

		/// <summary>
		/// DTH에서 통화기록을 입력하려면 사용하는 형식의 SQL문을 리턴한다.
		/// </summary>
		/// <returns></returns>
		public string GetDTHSQLStr()
		{
			// Duration is found by parsing both time strings with SIPPBXWinUtil.GetDotNetDateTime
			// and subtracting. Convert.ToInt32 rounds to the nearest whole second, ties to even,
			// so 65.4 s gives 65 and 2.5 s gives 2.
			DateTime dateTime = SIPPBXWinUtil.GetDotNetDateTime(start_time);
			TimeSpan diff = SIPPBXWinUtil.GetDotNetDateTime(end_time) - dateTime;
			int iDiff = Convert.ToInt32(diff.TotalSeconds);

			// The VALUES list has no column names, so its eleven values must follow the table's
			// own column order. Three empty-string literals after the duration and one at the end
			// fill columns this record has no data for. Text values are wrapped in single quotes
			// after QuoteLiteral, while the duration is a bare number.
			return "INSERT INTO DTH_CallRecordMaster_TBR VALUES(" + "'" +
				QuoteLiteral(unique_call_id) + "', " + "'" +
				QuoteLiteral(caller) + "', " + "'" +
				QuoteLiteral(callee) + "', " + "'" +
				QuoteLiteral(start_time) + "', " +
				iDiff.ToString() + ", " +
				"'', '', '', "
				+ "'" + QuoteLiteral(org_caller_id) + "', "
				+ "'" + QuoteLiteral(org_called_id) + "', '')";
		}

		/// <summary>
		/// Doubles every single quote so the value stays one SQL string literal; for example, it's
		/// becomes it''s. A null value becomes an empty string.
		/// </summary>
		private static string QuoteLiteral(string value)
		{
			return value == null ? "" : value.Replace("'", "''");
		}

		/// <summary>
		/// Only a result of exactly one affected row returns true. An exception from
		/// ExecuteNonQuery sets ret to 0, logs the statement text and the exception through env,
		/// and returns false. A null db_set, a null myConn or a dbType below -1 returns false
		/// without running anything.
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
						int ret;

						try
						{
							ret = cmd.ExecuteNonQuery();
						}
						catch (Exception ee)
						{
							ret = 0;
							env.LOG_Trace(1, "Error on: " + cmd.CommandText);
							env.LOG_Trace(1, ee.ToString());
						}
						if (ret == 1)
							return true;
						else return false;
					}
				}
				else if (db_set.dbType == -1 && db_set.sqliteConn != null)
				{
					SQLiteCommand cmd = db_set.sqliteConn.CreateCommand();
					cmd.CommandTimeout = 3;
					GetSQLiteStr(cmd);

					int ret;


					try
					{
						ret = cmd.ExecuteNonQuery();
					}
					catch (Exception ee)
					{
						ret = 0;
						env.LOG_Trace(1, "Error on: " + cmd.CommandText);
						env.LOG_Trace(1, ee.ToString());
					}

					if (ret == 1)
						return true;
					else return false;
				}
			}

			return false;
		}
	}
}
