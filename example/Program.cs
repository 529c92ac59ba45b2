/*
 * Builds a two-table DataSet in memory and exports it as .xlsx, .xls and CSV into a temp folder.
 * It then reopens both Excel files, lists each sheet and prints every row with its cells joined by
 * " | ".
 */
using AQFramework.Data;
using AQFramework.Utilities;
using System;
using System.Data;
using System.IO;

namespace Example
{
	class Program
	{
		static void Main(string[] args)
		{
			DataTable orders = new DataTable("Orders");
			orders.Columns.Add("Name", typeof(string));
			orders.Columns.Add("Qty", typeof(int));
			orders.Columns.Add("Day", typeof(DateTime));
			// The comma inside "Pen, blue" makes the CSV writer put quotes around that field, as
			// the tests check.
			orders.Rows.Add("Pen, blue", 3, new DateTime(2024, 3, 5));
			orders.Rows.Add("Ink", 12, new DateTime(2024, 12, 31));
			DataTable items = new DataTable("Items");
			items.Columns.Add("Code", typeof(string));
			items.Rows.Add("A1");
			items.Rows.Add("B2");
			DataSet ds = new DataSet();
			ds.Tables.Add(orders);
			ds.Tables.Add(items);

			string folder = Path.Combine(Path.GetTempPath(), "AQFrameworkExample");
			// The folder has to exist before the three exports below write into it.
			FileFolder.CheckFolder(folder);
			ExcelHelper.ToExcel(ds, Path.Combine(folder, "orders.xlsx"), ExportFormat.Excel2007);
			ExcelHelper.ToExcel(ds, Path.Combine(folder, "orders.xls"), ExportFormat.Excel2003);
			ExcelHelper.ToCsv(ds, Path.Combine(folder, "orders.csv"));

			foreach (string file in new[] { "orders.xlsx", "orders.xls" })
			{
				string path = Path.Combine(folder, file);
				Console.WriteLine(path);
				// ToSheetNames returns a table with one row per sheet, and its "sheetName" column
				// names the sheet read below.
				foreach (DataRow sheet in ExcelHelper.ToSheetNames(path).Rows)
				{
					string sheetName = sheet["sheetName"].ToString();
					Console.WriteLine("  " + sheetName);
					foreach (DataRow row in ExcelHelper.ToDataTable(path, sheetName).Rows)
					{
						Console.WriteLine("    " + string.Join(" | ", row.ItemArray));
					}
				}
			}
		}
	}
}
