/*
 * Tests the workbook-to-output generator. Each test writes an EPPlus workbook into its own
 * temporary folder, runs DataInfos through load, optional C# generation and JSON generation, and
 * then checks the files under the Generated folder beside the workbook and the error messages it
 * collected. xUnit creates a new instance for every test, so the folder and message list are never
 * shared between tests.
 */
using Autogen_WS;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Autogen_WS.Tests
{
    /// <summary>
    /// Drives DataInfos the way MainWindow.button1_Click does, on workbooks written here with EPPlus.
    /// </summary>
    public class GenerationTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID folder per instance keeps parallel tests from reading each other's workbook
        /// or Generated output.
        /// </summary>
        private readonly string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Collects every text passed to ErrorMsgbox; the tests expect it to stay empty on success
        /// and to hold exactly one entry on failure.
        /// </summary>
        private readonly List<string> messages = new List<string>();

        public void Dispose()
        {
            // Deletes recursively so the Generated subfolder and any Machine.cs written beside the
            // workbook go too.
            if (System.IO.Directory.Exists(dir))
                System.IO.Directory.Delete(dir, true);
        }

        /// <summary>
        /// Each inner array is one row; row r and column c land in EPPlus's 1-based cell [r + 1, c
        /// + 1], so the first array becomes the header row.
        /// </summary>
        private static void Fill(ExcelWorksheet ws, params object[][] rows)
        {
            for (int r = 0; r < rows.Length; r++)
            {
                for (int c = 0; c < rows[r].Length; c++)
                {
                    ws.Cells[r + 1, c + 1].Value = rows[r][c];
                }
            }
        }

        /// <summary>
        /// Two devices, an array class 泵 (object Obj, two HMI寄存器 columns) and a singleton class 机器
        /// (object Mc). D is area 4 from 0x10 in base 10; M is area 0 from 100 in base 8.
        /// </summary>
        private string WriteWorkbook(Action<ExcelWorkbook> change = null)
        {
            System.IO.Directory.CreateDirectory(dir);
            string path = System.IO.Path.Combine(dir, "HMI.xlsx");
            using (ExcelPackage p = new ExcelPackage())
            {
                ExcelWorkbook wb = p.Workbook;
                Fill(wb.Worksheets.Add("类表"),
                    new object[] { "类名", "表名", "单例", "对象名" },
                    new object[] { "Pump", "泵", "N", "Obj" },
                    new object[] { "Machine", "机器", "Y", "Mc" });
                Fill(wb.Worksheets.Add("设备地址"),
                    new object[] { "设备", "地址" },
                    new object[] { "PLC1", "127.0.0.1:502" },
                    new object[] { "PLC2", "127.0.0.1:503" });
                Fill(wb.Worksheets.Add("地址格式"),
                    new object[] { "格式", "设备组", "类型组", "地址组" },
                    new object[] { @"^(\w+)\.([A-Z]+)(\d+)$", 1, 2, 3 });
                Fill(wb.Worksheets.Add("地址段映射"),
                    new object[] { "类型", "区", "首地址", "进制" },
                    new object[] { "D", "[4区]", "0x10", 10 },
                    new object[] { "M", "[0区]", 100, 8 });
                Fill(wb.Worksheets.Add("泵"),
                    new object[] { "序号", "描述", "名称", "类型", "比例", "备注", "错误", "HMI寄存器1", "HMI寄存器2" },
                    new object[] { 1, "速度", "Speed", "int", 0.1, null, null, "PLC1.D100", "PLC2.D200" },
                    new object[] { 2, "报警", "Alarm", "bool", null, null, "Y", "PLC1.M17", "PLC2.M20" });
                Fill(wb.Worksheets.Add("机器"),
                    new object[] { "序号", "描述", "名称", "类型", "比例", "备注", "错误", "HMI寄存器" },
                    new object[] { 1, "温度", "Temp", "float", 2, null, null, "PLC2.D5" });
                // Runs after the default sheets are filled and before saving, so a test can break
                // or extend one cell or sheet.
                change?.Invoke(wb);
                p.SaveAs(new System.IO.FileInfo(path));
            }
            return path;
        }

        /// <summary>
        /// Stops at the first failing step, so a load error means neither Gen_CS nor Gen_WS_Json
        /// runs; with isCreateCSharp false only the JSON is written.
        /// </summary>
        private bool Generate(string xlsx, bool isCreateCSharp)
        {
            DataInfos di = new DataInfos();
            di.ErrorMsgbox = (msg) => messages.Add(msg);
            if (!di.LoadXlsxFile(xlsx))
                return false;
            if (isCreateCSharp && !di.Gen_CS())
                return false;
            return di.Gen_WS_Json();
        }

        private string Generated(string name)
        {
            // Output is expected in a Generated folder next to the workbook.
            return System.IO.File.ReadAllText(System.IO.Path.Combine(dir, "Generated", name));
        }

        [Fact]
        public void Writes_plcgroup_json_with_devices_and_resolved_variables()
        {
            Assert.True(Generate(WriteWorkbook(), false));

            JObject json = JObject.Parse(Generated("plcgroup.json"));
            // Device order follows the 设备地址 rows, and DeviceIndex is that position: PLC1 is 0 and
            // PLC2 is 1.
            Assert.Equal(new[] { "127.0.0.1:502", "127.0.0.1:503" }, json["Devices"].Select(d => (string)d["EP"]));
            // Worked addresses: D100 is 100 + 0x10 = 116 in area 4; M17 read in base 8 is 15, plus
            // 100 gives 115; M20 is 16 + 100 = 116; D5 is 5 + 16 = 21. Column HMI寄存器1 maps to
            // Obj[0] and HMI寄存器2 to Obj[1], while the singleton keeps its plain name Mc. An empty
            // 比例 is expected as scale 1.
            Assert.Equal(new[]
            {
                "0 4 116 int 0.1 Obj[0] Speed",
                "1 4 216 int 0.1 Obj[1] Speed",
                "0 0 115 bool 1 Obj[0] Alarm",
                "1 0 116 bool 1 Obj[1] Alarm",
                "1 4 21 float 2 Mc Temp",
            }, json["Variables"].Select(v => String.Join(" ", v["DeviceIndex"], v["Mode"], v["Addr"], v["Type"],
                ((double)v["Scale"]).ToString(System.Globalization.CultureInfo.InvariantCulture), v["OwnerName"], v["PropertyName"])));
            Assert.False(System.IO.File.Exists(System.IO.Path.Combine(dir, "Generated", "Pump.cs")));
            Assert.Empty(messages);
        }

        [Fact]
        public void Progress_is_raised_while_loading_and_ends_at_100()
        {
            DataInfos di = new DataInfos();
            int raised = 0;
            // Counts only notifications for Progress and ignores other properties.
            di.PropertyChanged += (s, e) => { if (e.PropertyName == "Progress") raised++; };

            Assert.True(di.LoadXlsxFile(WriteWorkbook()));

            Assert.True(raised > 0);
            Assert.Equal(100, di.Progress);
        }

        [Fact]
        public void Writes_a_skeleton_or_replaces_the_region_of_the_class_beside_the_workbook()
        {
            // Valve's object Obj2 begins with Pump's object Obj; Valve's Flow must stay out of Pump.
            string xlsx = WriteWorkbook(wb =>
            {
                wb.Worksheets.Add("阀", wb.Worksheets["泵"]).Cells[2, 3].Value = "Flow";
                wb.Worksheets["类表"].Cells["A4"].LoadFromArrays(new[] { new object[] { "Valve", "阀", "N", "Obj2" } });
            });
            string nl = Environment.NewLine;
            // The existing Machine.cs holds code before, inside and after the 辅助代码生成 region,
            // including a nested region, to check that only the outer region body is replaced.
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "Machine.cs"), String.Join(nl,
                "namespace Demo", "{", "    public class Machine", "    {", "        public int Keep;",
                "        #region 辅助代码生成", "        public int Old{ get; set; }", "        #region 内部", "        #endregion",
                "        #endregion", "        public void After() { }", "    }", "}"));

            Assert.True(Generate(xlsx, true));

            string pump = Generated("Pump.cs");
            Assert.Contains("namespace XXX.Common", pump);
            Assert.Contains("public class Pump : INotifyPropertyChanged", pump);
            // The sheet type of Speed is int with scale 0.1, yet the expected property type is
            // float.
            Assert.Contains("[Description(\"速度\")]" + nl + "        public float Speed{ get; set; }", pump);
            // A Y in the 错误 column is expected to add the IsError attribute.
            Assert.Contains("[IsError()]" + nl + "        public bool Alarm{ get; set; }", pump);
            Assert.DoesNotContain("Flow", pump);

            string machine = Generated("Machine.cs");
            // Everything up to and including the region start line must be copied unchanged.
            Assert.StartsWith("namespace Demo" + nl + "{" + nl + "    public class Machine" + nl + "    {" + nl + "        public int Keep;" + nl + "        #region 辅助代码生成", machine);
            Assert.Contains("public float Temp{ get; set; }" + nl + nl + "        #endregion" + nl + "        public void After() { }" + nl + "    }", machine);
            // Both the old property and the nested region are expected to be gone from the
            // replaced body.
            Assert.DoesNotContain("Old", machine);
            Assert.DoesNotContain("内部", machine);
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(dir, "Generated", "plcgroup.json")));
        }

        public static IEnumerable<object[]> Mistakes()
        {
            // Row 3, column 4 of 类表 is Machine's object name Mc.
            yield return new object[] { "blank object name", (Action<ExcelWorkbook>)(wb => wb.Worksheets["类表"].Cells[3, 4].Value = null), "加载类表失败" };
            yield return new object[] { "missing sheet", (Action<ExcelWorkbook>)(wb => wb.Worksheets.Delete("设备地址")), "加载地址失败" };
            // PLC9 has no row in 设备地址, so the Temp address cannot be resolved.
            yield return new object[] { "device not in 设备地址", (Action<ExcelWorkbook>)(wb => wb.Worksheets["机器"].Cells[2, 8].Value = "PLC9.D5"), "PLC9.D5 不能转换为modbus地址 描述:温度" };
            // Row 3, column 8 of 泵 is Alarm's first address; 8 is not a valid digit in base 8.
            yield return new object[] { "digit 8 in base 8", (Action<ExcelWorkbook>)(wb => wb.Worksheets["泵"].Cells[3, 8].Value = "PLC1.M18"), "PLC1.M18 不能转换为modbus地址 描述:报警" };
            // Renaming Alarm to Speed gives Obj[0] the same property twice, and the error names
            // the later row.
            yield return new object[] { "repeated property", (Action<ExcelWorkbook>)(wb => wb.Worksheets["泵"].Cells[3, 3].Value = "Speed"), "相同的属性名:Speed 对象:Obj[0] 描述:报警" };
            // Both HMI寄存器 headers are renamed, so no address column is left.
            yield return new object[] { "no HMI寄存器 header", (Action<ExcelWorkbook>)(wb => wb.Worksheets["泵"].Cells["H1:I1"].Value = "地址"), "\"HMI寄存器\" 找不到" };
            // Row 3, column 2 is the M type's area, changed from area 0 to area 2.
            yield return new object[] { "area 2", (Action<ExcelWorkbook>)(wb => wb.Worksheets["地址段映射"].Cells[3, 2].Value = "[2区]"), "加载转换器失败" };
        }

        [Theory]
        [MemberData(nameof(Mistakes))]
        public void A_mistake_is_reported_once_and_nothing_is_written(string mistake, Action<ExcelWorkbook> change, string message)
        {
            Assert.False(Generate(WriteWorkbook(change), true), mistake);

            Assert.Equal(new[] { message }, messages);
            // A failure must leave no Generated folder at all, not even a partly written one.
            Assert.False(System.IO.Directory.Exists(System.IO.Path.Combine(dir, "Generated")));
        }
    }
}
