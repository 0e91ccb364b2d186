// Runs each public method of Interfacelib against the stand-in database that stubs/start-db.sh
// starts (ORACLE_CONNECTION_STRING), on rows that the tests seed under serials of their own.
using MesInterfacelib;
using Newtonsoft.Json.Linq;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Data;
using System.Linq;
using System.Net;
using Xunit;

public class InterfacelibTests
{
    private static readonly OracleHelper Db = new OracleHelper();
    /// <summary>
    /// Random.Next excludes its upper bound, so Run is between 10000 and 99998. Id is Run times
    /// 100, for example Run 12345 gives Id 1234500. Id + 1, which is used for the series part,
    /// still stays below the next Run's Id.
    /// </summary>
    private static readonly int Run = Random.Shared.Next(10000, 99999);
    private static readonly int Id = Run * 100;
    /// <summary>
    /// Set from the terminal that already exists for this host. It is null if no such terminal
    /// exists.
    /// </summary>
    private static readonly string StationProcessName;
    private readonly Interfacelib lib = new Interfacelib();

    /// <summary>
    /// Runs once, before the first test of the class. It seeds the process T-ASSY, the terminal
    /// T-TERM-Run, the model and the part, all under Id. Unit() then points PROCESS_ID, TERMINAL_ID
    /// and PART_ID at these rows.
    /// </summary>
    static InterfacelibTests()
    {
        // The start script names a terminal after this host, as Interfacelib sends it.
        StationProcessName = Scalar("SELECT P.PROCESS_NAME FROM SAJET.SYS_TERMINAL T, SAJET.SYS_PROCESS P WHERE T.PROCESS_ID = P.PROCESS_ID AND T.TERMINAL_NAME = :P0", Dns.GetHostName());
        Exec("INSERT INTO SAJET.SYS_PROCESS (PROCESS_ID, PROCESS_NAME) VALUES (:P0, 'T-ASSY')", Id);
        // :P0 fills both TERMINAL_ID and PROCESS_ID, so the seeded terminal belongs to the seeded
        // process.
        Exec("INSERT INTO SAJET.SYS_TERMINAL (TERMINAL_ID, TERMINAL_NAME, PROCESS_ID) VALUES (:P0, :P1, :P0)", Id, "T-TERM-" + Run);
        Exec("INSERT INTO SAJET.SYS_MODEL (MODEL_ID, MODEL_NAME) VALUES (:P0, 'S08-FATP+PA')", Id);
        // Part and model share Id. OPTION21 holds the VPN that G_VPN_REGION_CODE maps to EU and
        // that GetVariablesBySNModel_Json returns. 'S1' and 'BLK' come back as SeriesID and
        // ColorType in GetVariablesByStation_Json.
        Exec("INSERT INTO SAJET.SYS_PART (PART_ID, MODEL_ID, OPTION21, OPTION26, OPTION28) VALUES (:P0, :P0, :P1, 'S1', 'BLK')", Id, "VPN" + Run);
        // The series row is for part Id + 1 and not the unit's part. The SERIES test gives its CPU
        // Board key part that ID, so SER9 must come through the key part.
        Exec("INSERT INTO SAJET.SYS_PART_SERIES_ID (MODEL_ID, PART_ID, SERIES_ID) VALUES (:P0, :P1, 'SER9')", Id, Id + 1);
        Exec("INSERT INTO SAJET.G_VPN_REGION_CODE (VPN, REGION_CODE) VALUES (:P0, 'EU')", "VPN" + Run);
    }

    /// <summary>
    /// The values bind in order as P0, P1, and so on, matching the :P0, :P1 placeholders in the
    /// text.
    /// </summary>
    private static void Exec(string sql, params object[] values) => Db.ExecuteNonQuery(sql, Parameters(values));

    private static string Scalar(string sql, params object[] values)
    {
        DataTable table = Db.ExecuteQuery(sql, Parameters(values));
        // Returns null when no row matches. A NULL column converts through DBNull.ToString to "".
        // The tests rely on this difference: "" means the row exists but the column is empty, and
        // null means no row.
        return table.Rows.Count == 0 ? null : table.Rows[0][0].ToString();
    }

    /// <summary>
    /// Each value is turned into a string and bound as NVarchar2, numbers included. For example,
    /// Exec(sql, 1234500, "T-TERM-12345") binds P0 = "1234500" and P1 = "T-TERM-12345". A null
    /// value would throw at v.ToString().
    /// </summary>
    private static OracleParameter[] Parameters(object[] values) =>
        values.Select((v, i) => Db.CreateInputParameter("P" + i, v.ToString(), OracleDbType.NVarchar2)).ToArray();

    /// <summary>Seeds a unit waiting at this host's station, with a customer serial, work order and part.</summary>
    private static string Unit(string name)
    {
        // For Run 12345 and name "INFO" this gives T12345-INFO. The customer serial is then
        // CT12345-INFO and the work order WOT12345-INFO.
        string sn = $"T{Run}-{name}";
        // WIP_PROCESS is copied from the terminal named after this host, so the unit waits at this
        // host's station. PROCESS_ID and TERMINAL_ID are the seeded Id, giving T-ASSY and
        // T-TERM-Run. If no terminal has the host's name, no row is inserted.
        Exec("INSERT INTO SAJET.G_SN_STATUS (SERIAL_NUMBER, CUSTOMER_SN, WORK_ORDER, PART_ID, PROCESS_ID, WIP_PROCESS, TERMINAL_ID) "
            + "SELECT :P0, :P1, :P2, :P3, :P3, PROCESS_ID, :P3 FROM SAJET.SYS_TERMINAL WHERE TERMINAL_NAME = :P4",
            sn, "C" + sn, "WO" + sn, Id, Dns.GetHostName());
        return sn;
    }

    /// <summary>
    /// partId defaults to 0 for key parts whose part ID the test does not check.
    /// </summary>
    private static void KeyPart(string sn, string group, string partSn, int partId = 0) =>
        Exec("INSERT INTO SAJET.G_SN_KEYPARTS (SERIAL_NUMBER, ITEM_GROUP, ITEM_PART_SN, ITEM_PART_ID) VALUES (:P0, :P1, :P2, :P3)", sn, group, partSn, partId);

    /// <summary>
    /// Takes the Value of the first element whose Item matches. LINQ's First throws
    /// InvalidOperationException if none matches, so a missing item fails the test.
    /// </summary>
    private static string Item(string json, string item) =>
        JArray.Parse(json).First(row => row["Item"].ToString() == item)["Value"].ToString();

    [Fact]
    public void GetInfoByName_ReturnsTheNamedField()
    {
        string sn = Unit("INFO");
        Assert.Equal(1, lib.GetInfoByName(sn, "WORK_ORDER", out string json, out string msg));
        Assert.Equal("OK", msg);
        Assert.Equal("WO" + sn, Item(json, "WORK_ORDER"));
    }

    [Fact]
    public void CheckSnRoute_PassesAUnitAtThisStation()
    {
        Assert.Equal(1, lib.CheckSnRoute(Unit("ROUTE"), out string msg));
        Assert.Equal("OK", msg);
    }

    [Fact]
    public void CheckSnRouteNA_NamesNextAndCurrentProcess()
    {
        Assert.Equal(1, lib.CheckSnRouteNA(Unit("ROUTENA"), out string route, out string msg));
        // Next is the host station's process, from WIP_PROCESS. Current is T-ASSY, from
        // PROCESS_ID.
        Assert.Equal($"Next:{StationProcessName}/Current:T-ASSY", route);
    }

    [Fact]
    public void GetTerminalName_ReturnsTheUnitsTerminal()
    {
        Assert.Equal(1, lib.GetTerminalName(Unit("TERM"), out string json, out string msg));
        Assert.Equal("T-TERM-" + Run, JArray.Parse(json)[0]["TERMINAL_NAME"].ToString());
    }

    [Fact]
    public void GetKeyPartsInfo_ListsModelFirstThenBoardsAndSubAssemblyBoards()
    {
        string sn = Unit("KP");
        KeyPart(sn, "Main Board", sn + "-MB");
        KeyPart(sn, "IO BOARD", sn + "-IO");
        KeyPart(sn, "Fan", sn + "-FAN");
        // IR BOARD is recorded under the main board's serial, not the unit's, so it can only
        // appear by following the sub-assembly. Fan is seeded but is not in the expected list.
        KeyPart(sn + "-MB", "IR BOARD", sn + "-IR");
        Assert.Equal(1, lib.GetKeyPartsInfo(sn, out string json, out string msg));
        JArray rows = JArray.Parse(json);
        Assert.Equal("MODEL_ID", rows[0]["ITEM"].ToString());
        Assert.Equal("RAVEN", rows[0]["VALUE"].ToString());
        // The ordinal sort puts upper-case before lower-case. "MODEL_ID" therefore sorts before
        // "Main Board", because 'O' (79) is less than 'a' (97).
        Assert.Equal(new[] { "IO BOARD", "IR BOARD", "MODEL_ID", "Main Board" }, rows.Select(r => r["ITEM"].ToString()).OrderBy(s => s, StringComparer.Ordinal));
        Assert.Contains(rows, r => r["VALUE"].ToString() == sn + "-IR");
    }

    [Fact]
    public void GetVariablesByStation_Json_ReturnsColorAndSeries()
    {
        Assert.Equal(1, lib.GetVariablesByStation_Json(Unit("VAR"), out string json, out string msg));
        // This compares the exact JSON text, so both the item order and the formatting are
        // checked.
        Assert.Equal("[{\"Item\":\"ColorType\",\"Value\":\"BLK\"},{\"Item\":\"SeriesID\",\"Value\":\"S1\"}]", json);
    }

    [Fact]
    public void GetColorAndSeries_Json_New_TakesSeriesFromTheCpuBoardPart()
    {
        string sn = Unit("SERIES");
        KeyPart(sn, "CPU Board", sn + "-CPU", Id + 1);
        Assert.Equal(1, lib.GetColorAndSeries_Json_New(sn, out string json, out string msg));
        Assert.Equal("BLK", Item(json, "ColorType"));
        Assert.Equal("SER9", Item(json, "SeriesID"));
    }

    [Fact]
    public void GetRegionCode_Json_MapsThePartsVpn()
    {
        Assert.Equal(1, lib.GetRegionCode_Json(Unit("REGION"), out string json, out string msg));
        Assert.Equal("EU", Item(json, "RegionCode"));
    }

    [Fact]
    public void GetDateCode_Json_IsYearMonthAndLK()
    {
        // No serial is needed. The expected code is the two-digit year and month, followed by LK.
        Assert.Equal(1, lib.GetDateCode_Json("", out string json, out string msg));
        Assert.Equal(DateTime.Now.ToString("yyMM") + "LK", Item(json, "DateCode"));
    }

    /// <summary>
    /// With prefix "" the unit serial is passed, and with "C" the customer serial. Both must
    /// resolve to the same customer serial.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("C")]
    public void GetBurnInCustomNo_ResolvesUnitAndCustomerSerial(string prefix)
    {
        string sn = Unit("BURN" + prefix);
        Assert.Equal(1, lib.GetBurnInCustomNo(prefix + sn, out string csn, out string msg));
        Assert.Equal("C" + sn, csn);
    }

    [Fact]
    public void KeyPartSerial_ResolvesToTheUnit()
    {
        string sn = Unit("KPSN");
        KeyPart(sn, "MB", sn + "-MB");
        Assert.Equal(1, lib.GetBurnInCustomNo(sn + "-MB", out string csn, out string msg));
        Assert.Equal("C" + sn, csn);
    }

    [Fact]
    public void UnknownSerial_GivesErrorText()
    {
        // Nothing is seeded under this serial. The result is 2 with a message starting with
        // "Error", and json is the empty string, not null.
        Assert.Equal(2, lib.GetVariablesByStation_Json($"T{Run}-NONE", out string json, out string msg));
        Assert.StartsWith("Error", msg);
        Assert.Equal("", json);
    }

    [Fact]
    public void SaveVariablesByStation_Json_StoresPanelNo()
    {
        string sn = Unit("PANEL");
        Assert.Equal(1, lib.SaveVariablesByStation_Json(sn, "[{\"Item\":\"Panel\",\"Value\":\"PN7\"}]", out string msg));
        Assert.Equal("OK", msg);
        Assert.Equal("PN7", Scalar("SELECT PANEL_NO FROM SAJET.G_SN_STATUS WHERE SERIAL_NUMBER = :P0", sn));
    }

    [Fact]
    public void JsonBodyWithoutValue_GivesTwo()
    {
        string sn = Unit("NOVALUE");
        Assert.Equal(2, lib.SaveVariablesByStation_Json(sn, "{\"Item\":\"Panel\"}", out string msg));
        // "" shows the unit's row exists but PANEL_NO was left empty. A body without Value stores
        // nothing.
        Assert.Equal("", Scalar("SELECT PANEL_NO FROM SAJET.G_SN_STATUS WHERE SERIAL_NUMBER = :P0", sn));
    }

    [Fact]
    public void GetMFG_HWversion_Json_ReturnsMfgCodeAndHwVersion()
    {
        string sn = Unit("MFGHW");
        Exec("UPDATE SAJET.G_SN_STATUS SET QC_NO = 'MFG1' WHERE SERIAL_NUMBER = :P0", sn);
        Exec("INSERT INTO SAJET.G_SN_TEST_HW (SN, TESTTYPE, TESTVALUE) VALUES (:P0, 'HW', 'V2')", sn);
        Assert.Equal(1, lib.GetMFG_HWversion_Json("C" + sn, out string json, out string msg));
        Assert.Equal("MFG1", Item(json, "MFG_Code"));
        Assert.Equal("V2", Item(json, "HW_Version"));
    }

    [Fact]
    public void Save_HW_ID_InsertsThenUpdatesUnderTheUnitSerial()
    {
        string sn = Unit("HW");
        // The first call uses the customer serial and the second the unit serial. Both must write
        // the single row keyed by the unit serial.
        Assert.Equal(1, lib.Save_HW_ID("C" + sn, "{\"Item\":\"HW\",\"Value\":\"V1\"}", out string msg));
        Assert.Equal("HW_Version=V1", msg);
        Assert.Equal(1, lib.Save_HW_ID(sn, "{\"Item\":\"OTHER\",\"Value\":\"V3\"}", out msg));
        // The second save, with Item OTHER, replaced the value but kept TESTTYPE HW from the first
        // save.
        Assert.Equal("HW V3", Scalar("SELECT TESTTYPE || ' ' || TESTVALUE FROM SAJET.G_SN_TEST_HW WHERE SN = :P0", sn));
    }

    [Fact]
    public void Save_HW_ID_WithEmptySerial_GivesTwo()
    {
        Assert.Equal(2, lib.Save_HW_ID("", "{\"Item\":\"HW\",\"Value\":\"V1\"}", out string msg));
    }

    [Theory]
    [InlineData("12.5-ABCDE3-manufacturing", "01205ABCDE03")]
    [InlineData("12.5-X-ABCDE", "01205ABCDE00")]
    public void Save_MFG_BuildsAndStoresTheCode(string value, string code)
    {
        string sn = Unit("MFG" + code);
        Assert.Equal(1, lib.Save_MFG(sn, "[{\"Item\":\"MFG\",\"Value\":\"" + value + "\"}]", out string msg));
        Assert.Equal("MFG_Code=" + code, msg);
        Assert.Equal(code, Scalar("SELECT QC_NO FROM SAJET.G_SN_STATUS WHERE SERIAL_NUMBER = :P0", sn));
    }

    [Fact]
    public void SaveURLBySN_Json_KeepsTheOldUrlInHistory()
    {
        string sn = Unit("URL");
        Assert.Equal(1, lib.SaveURLBySN_Json(sn, "{\"Value\":\"http://a\"}", out string msg));
        Assert.Equal(1, lib.SaveURLBySN_Json(sn, "{\"Value\":\"http://b\"}", out msg));
        // The second save replaces the current URL, and the first URL moves to the history table.
        Assert.Equal("http://b", Scalar("SELECT WEBSITE FROM SAJET.G_SN_WEBSITE WHERE SERIAL_NUMBER = :P0", sn));
        Assert.Equal("http://a", Scalar("SELECT WEBSITE FROM SAJET.G_HT_SN_WEBSITE WHERE SERIAL_NUMBER = :P0", sn));
    }

    [Fact]
    public void GetVariablesBySNModel_Json_ReturnsVpnCode()
    {
        Assert.Equal(1, lib.GetVariablesBySNModel_Json(Unit("VPN"), out string json, out string msg));
        Assert.Equal("VPN" + Run, Item(json, "VPN_Code"));
    }

    [Fact]
    public void GetCPUSNInfo_ListsFourBoardsWithEmptyForMissing()
    {
        string sn = Unit("CPU");
        KeyPart(sn, "MB", sn + "-MB");
        KeyPart(sn, "RADIO BD", sn + "-RADIO");
        Assert.Equal(1, lib.GetCPUSNInfo(sn, out string json, out string msg));
        // All four items are always listed in this order. The key-part groups MB and RADIO BD show
        // up under CPU BOARD and RADIO, and boards with no key part give "".
        Assert.Equal(new[] { "CPU BOARD", "RADIO", "POWER BOARD", "SIMB SMD PCB" }, JArray.Parse(json).Select(r => r["Item"].ToString()));
        Assert.Equal(sn + "-MB", Item(json, "CPU BOARD"));
        Assert.Equal(sn + "-RADIO", Item(json, "RADIO"));
        Assert.Equal("", Item(json, "POWER BOARD"));
    }

    [Fact]
    public void GetKeyPartsInfoByModelId_ReturnsTheModelRow()
    {
        Assert.Equal(1, lib.GetKeyPartsInfoByModelId(Unit("MODEL"), out string json, out string msg));
        Assert.Equal("[{\"ITEM\":\"MODEL_ID\",\"VALUE\":\"RAVEN\"}]", json);
    }

    [Fact]
    public void SaveResult_Json_PassMovesTheUnitOn()
    {
        string sn = Unit("PASS");
        Assert.Equal(1, lib.SaveResult_Json(sn, "{\"Result\":\"PASS\"}", out string msg));
        Assert.Equal("OK", msg);
        // PASS writes status 0. The unit then no longer passes CheckSnRoute at this station, which
        // returns 2.
        Assert.Equal("0", Scalar("SELECT CURRENT_STATUS FROM SAJET.G_SN_TRAVEL WHERE SERIAL_NUMBER = :P0", sn));
        Assert.Equal(2, lib.CheckSnRoute(sn, out msg));
    }

    [Fact]
    public void SaveResult_Json_FailRecordsTheFailMessage()
    {
        string sn = Unit("FAIL");
        Assert.Equal(1, lib.SaveResult_Json(sn, "{\"Result\":\"FAIL\",\"FailMessage\":\"LED dark\"}", out string msg));
        // On FAIL, status 1 is written and the fail message is kept in CAVITY. The unit still
        // routes to this station.
        Assert.Equal("1 LED dark", Scalar("SELECT CURRENT_STATUS || ' ' || CAVITY FROM SAJET.G_SN_TRAVEL WHERE SERIAL_NUMBER = :P0", sn));
        Assert.Equal(1, lib.CheckSnRoute(sn, out msg));
    }

    [Fact]
    public void SaveResult_Json_FailWithoutFailMessage_GivesTwo()
    {
        string sn = Unit("FAILNOMSG");
        Assert.Equal(2, lib.SaveResult_Json(sn, "{\"Result\":\"fail\"}", out string msg));
        // Null, not "", shows that no travel row was written.
        Assert.Null(Scalar("SELECT CURRENT_STATUS FROM SAJET.G_SN_TRAVEL WHERE SERIAL_NUMBER = :P0", sn));
    }

    [Theory]
    [InlineData(false, null, "OK")]
    [InlineData(true, null, "NG")]
    [InlineData(true, "S07-RC-049", "OK")]
    [InlineData(true, "S07-RC-001", "NG")]
    public void GetCheckMBBInfo_Verdicts(bool passed, string rootCause, string verdict)
    {
        // A null rootCause adds nothing to the name, so serials such as T12345-MBBFalse and
        // T12345-MBBTrueS07-RC-049 keep every case apart.
        string sn = Unit("MBB" + passed + rootCause);
        if (passed)
            Exec("INSERT INTO SAJET.G_SN_TRAVEL (SERIAL_NUMBER, PROCESS_ID, CURRENT_STATUS) VALUES (:P0, 1103872, '0')", sn);
        if (rootCause != null)
            Exec("INSERT INTO SAJET.G_APPLE_FA_CHECK (SERIAL_NUMBER, STATUS, ROOT_CAUSE, CHECK_OUT_TIME) VALUES (:P0, '0', :P1, SYSDATE)", sn, rootCause);
        Assert.Equal(1, lib.GetCheckMBBInfo(sn, out string json, out string msg));
        Assert.Equal("[{\"RESULT\":\"" + verdict + "\"}]", json);
    }
}
