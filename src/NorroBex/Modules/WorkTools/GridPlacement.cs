/*
 * Computes grid positions for placing many components, plus a per-name temp folder helper.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NorroBex.Modules.WorkTools
{
	// Toplu eklemede bileşen konumları: satır satır ızgara (X sağa, Y aşağı).
	internal static class GridPlacement
	{
		/// <summary>
		/// Fills a row-major grid: 3 items, 2 columns and pitch 0.1 give (x0,y0), (x0+0.1,y0) and
		/// (x0,y0-0.1). Columns below 1 become 1.
		/// </summary>
		public static List<(double X, double Y, double Z)> Positions(int count, int columns, double pitch, double x0, double y0, double z0)
		{
			var list = new List<(double X, double Y, double Z)>();
			if (columns < 1) columns = 1;
			for (int i = 0; i < count; i++)
				list.Add((x0 + (i % columns) * pitch, y0 - (i / columns) * pitch, z0));
			return list;
		}
	}

	// Modülün geçici klasörleri.
	internal static class AppPaths
	{
		public static string Temp(string name)
		{
			var dir = Path.Combine(Path.GetTempPath(), "NorroBex", name ?? "");
			Directory.CreateDirectory(dir);
			return dir;
		}
	}
}
