/*
 * Picks the export file type: Excel2003 for .xls, Excel2007 for .xlsx.
 */
namespace AQFramework.Data
{
	public enum ExportFormat
	{
		Excel2003,
		Excel2007
	}
}
