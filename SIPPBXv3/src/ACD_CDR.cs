/*
 * Stores one call's stay in a call-center queue and writes it out in one of two ways: a
 * comma-separated text line built by GetTxtHeader and GetTxtCDR, or an INSERT into table cdr_acd.
 * SaveToDB reads db_set.dbType to choose the backend. A value of zero or more uses the SQL Server
 * connection through GetSQLStr, and -1 uses the SQLite connection through GetSQLiteStr. Both
 * builders produce the same statement text for their own command type. Callers fill the public
 * fields before writing. The constructor sets every string field to empty, so the length checks
 * below only meet null if a caller assigns one.
 */
using System.Data.SQLite;
using System.Data.SqlClient;
using System.Windows;
using System.Data.OleDb;

namespace SIPPBXv3
{
	public class ACD_CDR
	{
		public string acd_name;				/*!< 호출센터 이름 */
		public string acd_in_time;			/*!< 호출센터 진입 시간 YYYYMMDDhhmmss */
		public string acd_out_time;			/*!< 호출센터를 떠난 시간 YYYYMMDDhhmmss */
		public string acd_to_exten;			/*!< 호출센터가 연결한 번호 */
		public string acd_to_agent;			/*!< 호출센터에서 찾은 Agent Name */
		/// <summary>
		/// Written as a bare integer in both the text line and the SQL text, never as a bound
		/// parameter.
		/// </summary>
		public int connected;				/*!< AGENT와 연결되었는지 여부 */
		public string caller;				/*!< 발신번호 */
		public string callee;				/*!< 수신번호 */
		public string start_time;			/*!< 시작시간 */
		public string end_time;				/*!< 종료시간 */
		public string record_file;			/*!< 녹음파일명 */
		public bool do_convert;				/*!< 녹음파일 변환여부 */
		public string unique_call_id;		/**< uuid */
		public bool inbound;			/**< call direction */
		public bool transferred;		/**< 호전환 인지 */
		public string discReason;              // 접속종료원인
		public string hangupParty;              // 통화 끊은쪽

		/// <summary>
		/// Starts at -1 and appears only in the text line's Channel column; neither INSERT stores
		/// it.
		/// </summary>
		public int chan_id;

		public ACD_CDR()
		{
			acd_name = "";
			acd_in_time = "";
			acd_out_time = "";
			acd_to_exten = "";
			acd_to_agent = "";
			connected = 0;
			caller = "";
			callee = "";
			start_time = "";
			end_time = "";
			record_file = "";
			do_convert = true;
			unique_call_id = "";
			inbound = true;
			transferred = false;
			discReason = "";
			hangupParty = "";

			chan_id = -1;
		}
		/// <summary>
		/// Column names follow, in order, the values GetTxtCDR emits, so the two methods must
		/// change together or the text file's columns shift.
		/// </summary>
		public static string GetTxtHeader()
		{//U.ID, ACDName, ACDInTime, ACDOutTime, ACDToExten, ACDToAgent, Connected, Caller, Called, StartTime, EndTime, RecordFile

			return "UniqueID, ACDName, ACDInTime, ACDOutTime, ACDToExten, ACDToAgent, Connected, Caller, Called, StartTime, EndTime, RecordFile" +
				", Channel, InOrOut, Transferred, DiscReason, HangupParty";
		}

		public string GetTxtCDR()
		{
			string cdr = "";
			cdr += unique_call_id + "," + acd_name + ",";
			cdr += acd_in_time + ",";
			cdr += acd_out_time + ",";
			cdr += acd_to_exten + ",";
			cdr += acd_to_agent + ",";
			cdr += connected.ToString() + ",";
			cdr += caller + ",";
			cdr += callee + ",";
			cdr += start_time + ",";
			cdr += end_time + ",";
			cdr += record_file + ",";
			cdr += chan_id.ToString() + ",";
			cdr += inbound ? "I," : "O,";
			cdr += transferred ? "Y," : "N,";
			cdr += "'" + discReason + "',";
			cdr += "'" + hangupParty + "'";

			return cdr;
		}

		/// <summary>
		/// Sets CommandText and the command timeout and adds the named parameters for a cdr_acd
		/// INSERT; it does not execute the command, which is left to SaveToDB.
		/// </summary>
		public void GetSQLiteStr(SQLiteCommand cmd)
		{
			string sqlstr = "INSERT INTO cdr_acd(ACD_Name, ACD_In_Time, ACD_Out_Time, ACD_To_Exten, ACD_To_Agent, Connected, Caller, Callee, StartTime, EndTime, RecordFile, CallID, CallDir, Transferred, DiscReason, HangupParty) VALUES(";
			sqlstr += "@acd_name, ";
			// An empty time string is written as SQL NULL rather than an empty string. Its
			// parameter is still added further down and simply goes unreferenced in that case; the
			// same rule applies to the other three times.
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
			// Inlined as its integer text, so connected = 1 appends "1, ".
			sqlstr += connected.ToString() + ", ";
			sqlstr += "@caller, ";
			sqlstr += "@callee, ";

			if (start_time.Length > 0)
				sqlstr += "@start_time, ";
			else
				sqlstr += "NULL, ";

			if (end_time.Length > 0)
				sqlstr += "@end_time, ";
			else
				sqlstr += "NULL, ";

			sqlstr += "@record_file, ";
			sqlstr += "@unique_call_id, ";

			// CallDir stores 0 for inbound and 1 for outbound, and Transferred just after stores 1
			// when true; both are literal numbers, not parameters.
			if (inbound)
				sqlstr += "0, ";
			else sqlstr += "1, ";

			if (transferred)
				sqlstr += "1, ";
			else sqlstr += "0, ";

			sqlstr += "@discReason, @hangupParty)";

			cmd.CommandTimeout = 3;
			cmd.CommandText = sqlstr;

			cmd.Parameters.AddWithValue("@acd_name", acd_name);
			cmd.Parameters.AddWithValue("@acd_in_time", acd_in_time);
			cmd.Parameters.AddWithValue("@acd_out_time", acd_out_time);
			cmd.Parameters.AddWithValue("@acd_to_exten", acd_to_exten);
			cmd.Parameters.AddWithValue("@acd_to_agent", acd_to_agent);
			cmd.Parameters.AddWithValue("@caller", caller);
			cmd.Parameters.AddWithValue("@callee", callee);
			cmd.Parameters.AddWithValue("@start_time", start_time);
			cmd.Parameters.AddWithValue("@end_time", end_time);
			cmd.Parameters.AddWithValue("@record_file", record_file);
			cmd.Parameters.AddWithValue("@unique_call_id", unique_call_id);
			// Cuts discReason to its first 256 characters and hangupParty to 250. The fields
			// themselves are shortened, so a later GetTxtCDR on the same object prints the cut
			// text.
			if (discReason.Length > 256)
				discReason = discReason.Substring(0, 256);
			cmd.Parameters.AddWithValue("@discReason", discReason);

			if (hangupParty.Length > 250)
				hangupParty = hangupParty.Substring(0, 250);
			cmd.Parameters.AddWithValue("@hangupParty", hangupParty);


		}
		/// <summary>
		/// Builds the same INSERT as GetSQLiteStr, with identical placeholders, NULL rules and
		/// truncation, for a SQL Server command; any change to one builder needs the same change in
		/// the other.
		/// </summary>
		public void GetSQLStr(SqlCommand cmd)
		{
			string sqlstr = "INSERT INTO cdr_acd(ACD_Name, ACD_In_Time, ACD_Out_Time, ACD_To_Exten, ACD_To_Agent, Connected, Caller, Callee, StartTime, EndTime, RecordFile, CallID, CallDir, Transferred, DiscReason, HangupParty) VALUES(";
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
			sqlstr += connected.ToString() + ", ";
			sqlstr += "@caller, ";
			sqlstr += "@callee, ";

			if (start_time.Length > 0)
				sqlstr += "@start_time, ";
			else
				sqlstr += "NULL, ";

			if (end_time.Length > 0)
				sqlstr += "@end_time, ";
			else
				sqlstr += "NULL, ";

			sqlstr += "@record_file, ";
			sqlstr += "@unique_call_id, ";

			if (inbound)
				sqlstr += "0, ";
			else sqlstr += "1, ";

			if (transferred)
				sqlstr += "1, ";
			else sqlstr += "0, ";

			sqlstr += "@discReason, @hangupParty)";

			cmd.CommandTimeout = 3;
			cmd.CommandText = sqlstr;

			cmd.Parameters.AddWithValue("@acd_name", acd_name);
			cmd.Parameters.AddWithValue("@acd_in_time", acd_in_time);
			cmd.Parameters.AddWithValue("@acd_out_time", acd_out_time);
			cmd.Parameters.AddWithValue("@acd_to_exten", acd_to_exten);
			cmd.Parameters.AddWithValue("@acd_to_agent", acd_to_agent);
			cmd.Parameters.AddWithValue("@caller", caller);
			cmd.Parameters.AddWithValue("@callee", callee);
			cmd.Parameters.AddWithValue("@start_time", start_time);
			cmd.Parameters.AddWithValue("@end_time", end_time);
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
		/// Returns true only when the insert reports exactly one affected row. dbType zero or more
		/// selects the SQL Server connection and -1 the SQLite one. Any lower value, a null db_set
		/// or a null connection returns false without running anything. Exceptions from
		/// ExecuteNonQuery are not caught here and reach the caller.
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
