/*
 * Round-trips a small orders-and-items DataSet, or a copied Excel 95 fixture, through the export
 * and import helpers, checking sheet order, headers and values. Reads are expected to give numbers
 * as doubles and dates as dd/MM/yyyy text. Other tests cover CSV quoting, column type changes and
 * imports of missing or non-Excel files.
 */
using AQFramework.Data;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace AQFramework.Tests
{
	public class ExcelHelperTests
	{
		/// <summary>
		/// xUnit builds a new class instance for each test, so every test gets its own fresh temp
		/// directory.
		/// </summary>
		private readonly string folder = Directory.CreateTempSubdirectory("aqtest").FullName;

		private static DataSet MakeDataSet()
		{
			DataTable orders = new DataTable("Orders");
			orders.Columns.Add("Name", typeof(string));
			orders.Columns.Add("Qty", typeof(int));
			orders.Columns.Add("Day", typeof(DateTime));
			orders.Rows.Add("Pen, blue", 3, new DateTime(2024, 3, 5));
			orders.Rows.Add("Ink", 12, new DateTime(2024, 12, 31));
			DataTable items = new DataTable("Items");
			items.Columns.Add("Code", typeof(string));
			items.Rows.Add("A1");
			DataSet ds = new DataSet();
			ds.Tables.Add(orders);
			ds.Tables.Add(items);
			return ds;
		}

		private static string[] SheetNames(string file)
		{
			return ExcelHelper.ToSheetNames(file).Rows.Cast<DataRow>().Select(r => (string)r["sheetName"]).ToArray();
		}

		private static void AssertOrders(DataTable dt)
		{
			Assert.Equal(new[] { "Name", "Qty", "Day" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
			Assert.Equal(2, dt.Rows.Count);
			// Qty comes back as the double 3.0 and Day as the text 05/03/2024, not as the int and
			// DateTime columns that were written.
			Assert.Equal(new object[] { "Pen, blue", 3.0, "05/03/2024" }, dt.Rows[0].ItemArray);
			Assert.Equal(new object[] { "Ink", 12.0, "31/12/2024" }, dt.Rows[1].ItemArray);
		}

		[Fact]
		public void ToExcel_DataSet_WritesXlsxWithSheetsHeaderAndColour()
		{
			string file = Path.Combine(folder, "out.xlsx");
			ExcelHelper.ToExcel(MakeDataSet(), file, ExportFormat.Excel2007, true, new Dictionary<string, Color> { { "Qty", Color.Red } });

			Assert.Equal(new[] { "Orders", "Items" }, SheetNames(file));
			AssertOrders(ExcelHelper.ToDataTable(file));
			DataTable items = ExcelHelper.ToDataTable(file, "Items");
			Assert.Equal("A1", items.Rows[0]["Code"]);
			DataTable noHeader = ExcelHelper.ToDataTable(file, "Items", false);
			// With the header flag false, the header row is read as data, so column 0 holds Code
			// and then A1.
			Assert.Equal(new object[] { "Code", "A1" }, noHeader.Rows.Cast<DataRow>().Select(r => r[0]));
			using (ExcelPackage package = new ExcelPackage(new FileInfo(file)))
			{
				ExcelWorksheet ws = package.Workbook.Worksheets["Orders"];
				// EPPlus columns are 1-based: column 2 is Qty, which must be filled red, and
				// column 1 is Name, which the test expects to be formatted as text (@).
				Assert.Equal("FFFF0000", ws.Column(2).Style.Fill.BackgroundColor.Rgb);
				Assert.Equal("@", ws.Column(1).Style.Numberformat.Format);
				ws.Column(3).Style.Numberformat.Format = "General";
				ws.Cells[4, 3].Value = new DateTime(2025, 1, 2);
				ws.Cells[4, 3].Style.Numberformat.Format = "dd/mm/yyyy";
				package.Save();
			}
			// Sheet row 4 is header row 1 plus data rows 2 and 3, so the added date lands at
			// DataTable row index 2.
			Assert.Equal("02/01/2025", ExcelHelper.ToDataTable(file).Rows[2]["Day"]);
		}

		[Fact]
		public void ToExcel_DataTable_WritesOneSheet()
		{
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".xlsx");
			ExcelHelper.ToExcel(MakeDataSet().Tables[0], Path.ChangeExtension(file, ".xls"));
			ExcelHelper.ToExcel(MakeDataSet().Tables[0], Path.ChangeExtension(file, ".xls"));

			Assert.Equal(new[] { "Orders" }, SheetNames(file));
			AssertOrders(ExcelHelper.ToDataTable(file));
			File.Delete(file);
		}

		[Fact]
		public void ToExcel_Excel2003_WritesXls97ThatReadsBack()
		{
			ExcelHelper.ToExcel(MakeDataSet(), Path.Combine(folder, "old.xlsx"), ExportFormat.Excel2003);
			string file = Path.Combine(folder, "old.xls");

			using (Excel2AQ ex = new Excel2AQ())
			{
				// "97" means the export wrote the BIFF8 Workbook stream, not the Excel 95 Book
				// stream.
				Assert.Equal("97", ex.ExcelGetVersion(file));
			}
			Assert.Equal(new[] { "Orders", "Items" }, SheetNames(file));
			AssertOrders(ExcelHelper.ToDataTable(file));
			// The lower-case name items matches the sheet Items only if the sheet lookup ignores
			// case.
			Assert.Equal("A1", ExcelHelper.ToDataTable(file, "items").Rows[0]["Code"]);
		}

		[Fact]
		public void ToDataTable_ReadsExcel95()
		{
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".xls");
			File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", "Stock95.xls"), file);

			Assert.Equal(new[] { "Stock" }, SheetNames(file));
			DataTable dt = ExcelHelper.ToDataTable(file, "Stock");
			Assert.Equal(new[] { "Item", "Qty", "Price" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
			Assert.Equal(new object[] { "Pen", 3.0, 1.5 }, dt.Rows[0].ItemArray);
			Assert.Equal(new object[] { "Ink", 12.0, 0.25 }, dt.Rows[1].ItemArray);
			// Reading must leave the copied file in place.
			Assert.True(File.Exists(file));
			File.Delete(file);
		}

		[Fact]
		public void ToCsv_WritesAFileATableAndQuotesCommas()
		{
			DataSet ds = MakeDataSet();
			ExcelHelper.ToCsv(ds, Path.Combine(folder, "out.csv"));
			// A DataSet export writes one file per table, named from the given path plus an
			// underscore and the table name.
			string[] orders = File.ReadAllLines(Path.Combine(folder, "out_Orders.csv"));
			// Every line, the header included, ends with a trailing comma.
			Assert.Equal("Name,Qty,Day,", orders[0]);
			Assert.StartsWith("\"Pen, blue\",3,", orders[1]);
			Assert.Equal(new[] { "Code,", "A1," }, File.ReadAllLines(Path.Combine(folder, "out_Items.csv")));

			ExcelHelper.ToCsv(ds.Tables["Items"], Path.Combine(folder, "items.csv"), false);
			// Passing false leaves out the header line.
			Assert.Equal(new[] { "A1," }, File.ReadAllLines(Path.Combine(folder, "items.csv")));

			DataTable quoted = new DataTable();
			quoted.Columns.Add("A,B", typeof(string));
			quoted.Rows.Add("say \"hi\"\nbye");
			ExcelHelper.ToCsv(quoted, Path.Combine(folder, "quoted.csv"));
			// Inner quotes are doubled, and fields holding a comma or a newline are wrapped in
			// quotes. The whole text is compared because the newline would split ReadAllLines.
			Assert.Equal("\"A,B\"," + Environment.NewLine + "\"say \"\"hi\"\"\nbye\"," + Environment.NewLine, File.ReadAllText(Path.Combine(folder, "quoted.csv")));
		}

		[Fact]
		public void ChangeColumnDataType_ConvertsValuesOrReportsMissingColumn()
		{
			DataTable dt = new DataTable();
			dt.Columns.Add("Qty", typeof(string));
			dt.Rows.Add("7");

			// The string "7" becomes the int 7 and the column's DataType is replaced, while a
			// missing column gives false.
			Assert.True(ExcelHelper.ChangeColumnDataType(dt, "Qty", typeof(int)));
			Assert.Equal(typeof(int), dt.Columns["Qty"].DataType);
			Assert.Equal(7, dt.Rows[0]["Qty"]);
			Assert.False(ExcelHelper.ChangeColumnDataType(dt, "Missing", typeof(int)));
		}

		[Fact]
		public void Import_HandlesMissingForeignAndNonExcelFiles()
		{
			// Assert.Throws matches the exact type, so a missing file must raise a plain Exception
			// and not a subclass.
			Assert.Throws<Exception>(() => ExcelHelper.ToDataTable(Path.Combine(folder, "none.xlsx")));
			string text = Path.Combine(folder, "note.txt");
			File.WriteAllText(text, "not excel");
			// A text file gives a table with no columns, while a fake .xls gives null from the
			// Excel 95 reader.
			Assert.Empty(ExcelHelper.ToDataTable(text).Columns);
			string fake = Path.Combine(folder, "fake.xls");
			File.WriteAllText(fake, "not excel");
			Assert.Null(ExcelHelper.ReadExcelWithXls95(fake));
		}
	}
}
