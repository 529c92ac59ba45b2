/*
 * Handles legacy Excel files in two ways. It reads the stream names inside an OLE2 compound file
 * to tell Excel 95 from 97-2003. It also copies each sheet that ExcelDataReader can open into a
 * new .xls workbook.
 */
using ExcelDataReader;
using ExcelLibrary.SpreadSheet;
using NPOI.POIFS.FileSystem;
using System;
using System.IO;
using System.Text;

namespace AQFramework.Data
{
	public class Excel2AQ : IDisposable
	{
		/// <summary>
		/// "95" cho file Excel 5.0/95, "97" cho file Excel 97-2003
		/// </summary>
		public string ExcelGetVersion(string fileExcel)
		{
			using (FileStream stream = File.OpenRead(fileExcel))
			{
				POIFSFileSystem fs = new POIFSFileSystem(stream);
				// BIFF8 files keep their data in a stream named Workbook and BIFF5 files in one
				// named Book; a file with neither gives an empty string.
				if (fs.Root.HasEntry("Workbook")) return "97";
				return fs.Root.HasEntry("Book") ? "95" : "";
			}
		}

		/// <summary>
		/// Chuyển file Excel 95 hoặc .xlsx sang file Excel 97-2003 (.xls)
		/// </summary>
		public void ExcelConvert(string convertType, string fileSource, string fileDest)
		{
			// On .NET Core, ExcelDataReader needs the code page encodings registered before it can
			// decode text in older binary files.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			Workbook workbook = new Workbook();
			using (FileStream stream = File.OpenRead(fileSource))
			using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
			{
				do
				{
					Worksheet worksheet = new Worksheet(reader.Name);
					for (int iRow = 0; reader.Read(); iRow++)
					{
						for (int iCol = 0; iCol < reader.FieldCount; iCol++)
						{
							// Null cells are left unset, so only cells that had a value reach the
							// saved sheet.
							if (reader.GetValue(iCol) != null) worksheet.Cells[iRow, iCol] = new Cell(reader.GetValue(iCol));
						}
					}
					workbook.Worksheets.Add(worksheet);
				} while (reader.NextResult());
			}
			workbook.Save(fileDest);
		}

		public void Dispose()
		{
		}
	}
}
