/*
 * Wraps MES lookups and updates for a serial number (SN) as methods that return 1 for success and
 * 2 for failure, with text passed back through out parameters. Each method builds an array of
 * Oracle parameter descriptors, each as {direction, type, name, value}, and hands it to
 * ClientUtils, either as a stored-procedure call or as a parameterised SQL statement. It then
 * reads the first row of the first returned table. Read results are passed back as JSON arrays of
 * {Item, Value} rows or as plain strings. Methods that take JSON expect a single object,
 * optionally wrapped in square brackets. Every exception is caught and its message becomes msg, so
 * callers must check the return code rather than expect a throw.
 */
using System;
using System.Linq;
using System.Data.OracleClient;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MesInterfacelib
{
    /// <summary>
    /// Holds no instance state; all methods depend only on ClientUtils, whose url the constructor
    /// sets.
    /// </summary>
    public class Interfacelib
    {
        /// <summary>
        /// 构造函数，连接到MES
        /// </summary>
        public Interfacelib()
        {
            // ClientUtils.url is a static member, so creating any instance resets it for every
            // caller in the process; the other methods rely on it being set before they run.
            ClientUtils.url = "tcp://203.0.113.10:8085";
        }

        /// <summary>
        /// 根据SN获取信息
        /// </summary>
        /// <param name="sn">SN</param>
        /// <param name="cmd">命令</param>
        /// <param name="var_json">返回结果Json格式</param>
        /// <param name="msg">返回成功或失败及错误信息</param>
        /// <returns>成功或失败</returns>
        public int GetInfoByName(string sn, string cmd, out string var_json, out string msg)
        {
            try
            {
                // Both values go in as VarChar inputs; the procedure's results are read back by
                // the column names O_JSON and O_MSG.
                object[][] Parms ={                               
                                  new object[]{ParameterDirection.Input,OracleType.VarChar,"TSN",sn},
                                  new object[]{ParameterDirection.Input,OracleType.VarChar,"TCMD",cmd}
                                 };

                DataSet ds = ClientUtils.ExecuteProc("DALSADEX.SJ_GETSN_INFO_NA", Parms);

                // Only the first row is read; with no table or no row the indexer throws, and the
                // catch turns that into return 2.
                var_json = ds.Tables[0].Rows[0]["O_JSON"].ToString();
                msg = ds.Tables[0].Rows[0]["O_MSG"].ToString();

                // Returns 1 whenever the call and both reads succeed, whatever text O_MSG holds,
                // so failure reported by the procedure itself must be detected from msg.
                return 1;
            }
            catch (Exception ex)
            {
                // The out parameters must be assigned on every path, so failure yields an empty
                // JSON string rather than null.
                var_json = "";
                msg = ex.Message;
                return 2;
            }
        }

        /// <summary>
        /// 检查SN途程
        /// </summary>
        /// <param name="sn">SN</param>
        /// <param name="var_json">包含StationID的Json</param>
        /// <param name="msg">返回成功或失败及错误信息</param>
        public int CheckSnRoute(string sn, string var_json, out string msg)
        {
            try
            {
    
                // Trim strips every leading and trailing bracket, so both "[{"StationID":"S1"}]"
                // and "{"StationID":"S1"}" reach the parser as the same object.
                var_json = var_json.Trim(new[] { '[', ']' });
                var jsonResult = JsonConvert.DeserializeObject<JObject>(var_json);
                // If the key is absent the indexer yields null and ToString throws, which the
                // catch reports as return 2 with the exception text.
                string station_id = jsonResult["StationID"].ToString();
                // Only the SN and the terminal carry data; the other inputs are sent as empty
                // strings, and TRES is declared as an output so the procedure can report its
                // verdict.
                object[][] Parms ={                               
                                  new object[]{ParameterDirection.Input,OracleType.VarChar,"TSN",sn},
                                  new object[]{ParameterDirection.Input,OracleType.VarChar,"TTERMINAL",station_id},
                                  new object[]{ParameterDirection.Input,OracleType.VarChar,"TUSERNO",""},
                                  new object[]{ParameterDirection.Input,OracleType.VarChar,"TWO",""},
                                  new object[]{ParameterDirection.Input,OracleType.VarChar,"TCARTON_NO",""},
                                  new object[]{ParameterDirection.Input,OracleType.VarChar,"TPALLET_NO",""},
                                  new object[]{ParameterDirection.Input,OracleType.VarChar,"TKPSN",""},
                                  new object[]{ParameterDirection.Input,OracleType.VarChar,"TLOT_NO",""},
                                  new object[]{ParameterDirection.Output,OracleType.VarChar,"TRES",""}
                                 };
                DataSet ds = ClientUtils.ExecuteProc("DALSADEX.SJ_CKRT_ROUTE_NA", Parms);
                // The output parameter comes back as a column of the first row; success requires
                // the exact text "OK", and any other text, including a message differing only in
                // case, returns 2 with that text in msg.
                msg = ds.Tables[0].Rows[0]["TRES"].ToString();
                if (msg == "OK")
                {
                    return 1;
                }
                else
                {
                    return 2;
                }
            }
            catch (Exception ex)
            {
                msg = ex.Message;

                return 2;
            }
        }

        /// <summary>
        /// 根据SN获取键件信息，返回SN部件序列及部件SN
        /// </summary>
        public int GetKeyPartsInfo(string sn, out string var_json, out string msg)
        {
            try
            {

                // Item and Value are column aliases, so the serialized rows match the {Item,
                // Value} shape produced by the other getters; only the three listed groups are
                // returned.
                string SQLCmd = "select ITEM_GROUP Item,ITEM_PART_SN Value from dalsadex.g_sn_keyparts where serial_number=:SN and ITEM_GROUP in('PWR','RADIO','SCI') ";
                object[][] Parms ={new object[]{ParameterDirection.Input,OracleType.VarChar,"SN",sn}
                                  
                                 };
                DataTable dt = ClientUtils.ExecuteSQL(SQLCmd, Parms).Tables[0];
                // An SN with no key parts in those groups is treated as a failure, not as an empty
                // result.
                if (dt.Rows.Count > 0)
                {
                    // Newtonsoft serializes a DataTable as an array of row objects, e.g.
                    // [{"Item":"PWR","Value":"A123"}], with one element per matching row.
                    var_json = JsonConvert.SerializeObject(dt);
                    msg = "OK";
                    return 1;
                }
                else
                {
                    var_json = "";
                    msg = "Error 没有查询到对应信息";
                    return 2;
                }

            }
            catch (Exception ex)
            {
                var_json = "";
                msg = ex.Message;
                return 2;
            }
        }
        /// <summary>
        /// 获取SN对应的系列号及颜色类型
        /// </summary>
        public int GetVariablesByStation_Json(string sn, out string var_json, out string msg)
        {
            try
            {

                // The join finds the part record for the SN's PART_ID; OPTION26 is reported as the
                // series and OPTION28 as the colour type.
                string SQLCmd = "select B.OPTION26,B.OPTION28 from DALSADEX.G_SN_STATUS A,DALSADEX.SYS_PART B WHERE A.SERIAL_NUMBER=:SN AND A.PART_ID = B.PART_ID ";
                object[][] Parms ={new object[]{ParameterDirection.Input,OracleType.VarChar,"SN",sn}
                                  
                                 };
                DataTable dt = ClientUtils.ExecuteSQL(SQLCmd, Parms).Tables[0];
                
                if (dt.Rows.Count > 0)
                {
                    // Builds a fresh two-column table so the fixed labels become rows, e.g.
                    // [{"Item":"ColorType","Value":"..."},{"Item":"SeriesID","Value":"..."}].
                    DataTable var_dt = new DataTable();
                    var_dt.Columns.Add("Item");
                    var_dt.Columns.Add("Value");
                    // Only the first joined row is used; any further matches are ignored.
                    var_dt.Rows.Add("ColorType", dt.Rows[0]["OPTION28"]);
                    var_dt.Rows.Add("SeriesID", dt.Rows[0]["OPTION26"]);
                    var_json = JsonConvert.SerializeObject(var_dt);
                    msg = "OK";
                    return 1;
                }
                else
                {
                    var_json = "";
                    msg = "Error 没有查询到对应信息";
                    return 2;
                }

            }
            catch (Exception ex)
            {
                var_json = "";
                msg = ex.Message;
                return 2;
            }
        }

        /// <summary>
        /// 获取老化工序录入的定制号
        /// </summary>
        public int GetBurnInCustomNo(string sn, out string csnid, out string msg)
        {
            try
            {

                // CUSTOMER_SN is aliased as MAC, and the code below reads it back by that alias.
                string SQLCmd = "SELECT CUSTOMER_SN MAC  from DALSADEX.G_SN_STATUS  where SERIAL_NUMBER=:SN ";
                object[][] Parms ={new object[]{ParameterDirection.Input,OracleType.VarChar,"SN",sn}
                                  
                                 };
                DataTable dt = ClientUtils.ExecuteSQL(SQLCmd, Parms).Tables[0];

                if (dt.Rows.Count > 0)
                {

                    // Returns the first matching row's value as text; a database null becomes an
                    // empty string, still with return 1.
                    csnid = dt.Rows[0]["MAC"].ToString();
                    msg = "OK";
                    return 1;
                }
                else
                {
                    csnid = "";
                    msg = "Error 没有查询到对应信息";
                    return 2;
                }

            }
            catch (Exception ex)
            {
                csnid = "";
                msg = ex.Message;
                return 2;
            }
        }

        /// <summary>
        /// 保存SN对应的值
        /// </summary>
        /// <param name="var_json">包含Value的Json</param>
        public int SaveVariablesByStation_Json(string sn, string var_json, out string msg)
        {
            try
            {
                // Same bracket stripping as CheckSnRoute, so a one-element array or a bare object
                // is accepted.
                var_json = var_json.Trim(new[] { '[', ']' });
                var jsonResult = JsonConvert.DeserializeObject<JObject>(var_json);
                // Only the Value key is read; other keys in the object are ignored.
                string value = jsonResult["Value"].ToString();

                // Writes the value into PANEL_NO for the given SN.
                string SQLCmd = "UPDATE DALSADEX.G_SN_STATUS set PANEL_NO=:VALUE where SERIAL_NUMBER=:SN ";
                object[][] Parms ={new object[]{ParameterDirection.Input,OracleType.VarChar,"SN",sn},
                                    new object[]{ParameterDirection.Input,OracleType.VarChar,"VALUE",value}
                                  
                                 };
                // The result is discarded, so an SN that matches no row still returns 1 with "OK".
                ClientUtils.ExecuteSQL(SQLCmd, Parms);
                msg = "OK";
                return 1;
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                return 2;
            }
        }

        /// <summary>
        /// 根据SN获取模组型号
        /// </summary>
        public int GetVariablesBySNModel_Json(string sn, out string var_json, out string msg)
        {
            try
            {

                // The join goes from the SN's work order to its work-order record, whose
                // WO_OPTION10 is reported under the label VPN_Code.
                string SQLCmd = "select B.WO_OPTION10 from dalsadex.g_sn_status A,DALSADEX.G_WO_BASE B where A.SERIAL_NUMBER=:SN AND A.WORK_ORDER = B.WORK_ORDER";
                object[][] Parms ={new object[]{ParameterDirection.Input,OracleType.VarChar,"SN",sn}
                                  
                                 };
                DataTable dt = ClientUtils.ExecuteSQL(SQLCmd, Parms).Tables[0];

                if (dt.Rows.Count > 0)
                {
                    DataTable var_dt = new DataTable();
                    var_dt.Columns.Add("Item");
                    var_dt.Columns.Add("Value");
                    // Produces a single-element array such as [{"Item":"VPN_Code","Value":"..."}]
                    // from the first joined row.
                    var_dt.Rows.Add("VPN_Code", dt.Rows[0]["WO_OPTION10"]);
                    var_json = JsonConvert.SerializeObject(var_dt);
                    msg = "OK";
                    return 1;
                }
                else
                {
                    var_json = "";
                    msg = "Error 没有查询到对应信息";
                    return 2;
                }

            }
            catch (Exception ex)
            {
                var_json = "";
                msg = ex.Message;
                return 2;
            }
        }
       
        /// <summary>
        /// 记录测试结果
        /// </summary>
        /// <param name="var_json">包含StationID及Result的Json</param>
        public int SaveResult_Json(string sn, string var_json, out string msg)
        {
            try
            {
                // Accepts one object with both StationID and Result; if either key is missing,
                // ToString throws and the method returns 2.
                var_json = var_json.Trim(new[] { '[', ']' });
                var jsonResult = JsonConvert.DeserializeObject<JObject>(var_json);
                string station_id = jsonResult["StationID"].ToString();
                string result = jsonResult["Result"].ToString();

                // SN, terminal and result are the only inputs with data; the rest are sent empty,
                // and O_RES is declared as an output for the procedure's verdict.
                object[][] Parms ={                               
                                  new object[]{ParameterDirection.Input,OracleType.VarChar,"I_SN",sn},
                                  new object[]{ParameterDirection.Input,OracleType.VarChar,"I_TERMINAL",station_id},
                                  new object[]{ParameterDirection.Input,OracleType.VarChar,"I_RESULT",result},
                                  new object[]{ParameterDirection.Input,OracleType.VarChar,"I_ERRCODE",""},
                                  new object[]{ParameterDirection.Input,OracleType.VarChar,"I_OP",""},
                                  new object[]{ParameterDirection.Input,OracleType.VarChar,"I_WO",""},
                                  new object[]{ParameterDirection.Input,OracleType.VarChar,"I_KPSN",""},
                                  new object[]{ParameterDirection.Input,OracleType.VarChar,"I_LOT_NO",""},
                                  new object[]{ParameterDirection.Input,OracleType.VarChar,"I_TOOL_NO",""},
                                  new object[]{ParameterDirection.Input,OracleType.VarChar,"I_MACHINE",""},
                                  new object[]{ParameterDirection.Input,OracleType.VarChar,"I_CAVITY",""},
                                  new object[]{ParameterDirection.Input,OracleType.VarChar,"I_RECORD_ID",""},
                                  new object[]{ParameterDirection.Output,OracleType.VarChar,"O_RES",""}
                                 };
                DataSet ds = ClientUtils.ExecuteProc("DALSADEX.SJ_ADD_RECORD_NA", Parms);
                // As in CheckSnRoute, only the exact text "OK" counts as success; otherwise that
                // text is passed back in msg with return 2.
                msg = ds.Tables[0].Rows[0]["O_RES"].ToString();
                if (msg == "OK")
                {
                    return 1;
                }
                else
                {
                    return 2;
                }

            }
            catch (Exception ex)
            {
                // Parse errors, missing keys and database failures all arrive here, so msg holds
                // the exception text rather than a procedure message.
                msg = ex.Message;

                return 2;
            }
        }

       
    }
}
