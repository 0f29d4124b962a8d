/*
 * Runs the products database conversion, either without a window or through MainForm. It first
 * sets the conversion flag and the translator, then sets the database directory from the first
 * argument. If that argument is empty or fails the path check, a fixed Database folder under the
 * common application data folder is used. An optional second argument of "true" runs
 * ProductsDB_Converter directly and sets the exit code to 0 or -2.
 */
using EARfit5.Database;
using EARfit5.Models;
using EF5.FileSecurity;
using BralaNex.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace EARfit5.ConvertSDFToNoSQL
{
	internal class Program
	{
		[STAThread]
		static void Main()
		{
			// This will be used in convert operations only.
			BaseDB.ConversionInProgress = true;
			BaseModel.Translator = LanguageDB.Instance;

			List<string> args = new List<string>(Environment.GetCommandLineArgs());
			
			// Removeing the first argument as it's the path to the .EXE itself
			args.RemoveAt(0);
			
			string[] argArray = args.ToArray();

			if (argArray.Length < 1)
			{
				Console.WriteLine("Invalid arguments");
				Environment.Exit(1);
				return;
			}

			var path = argArray[0];

			if (string.IsNullOrEmpty(path) || !EF5FileSecurity.IsPathValid(path))
			{
				// Use default path if none provided.
				string directoryChar = Path.DirectorySeparatorChar.ToString();
				// Built from DirectorySeparatorChar pieces, so it ends in a Database folder on any
				// platform.
				path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) 
					+ directoryChar + @"PELDERIO" + directoryChar + @"EARfit5" + directoryChar + "Database";
			}

			path = EF5FileSecurity.CleanString(path, '_');
			BaseDB.BaseDatabaseDirectory = path;


			bool skipUI = false;
			if (argArray.Length >= 2)
			{
				// A failed parse leaves skipUI false, so "yes" or "1" still opens the window.
				Boolean.TryParse(argArray[1], out skipUI);
			}

			if (skipUI)
			{
				var DB_Converter = new ProductsDB_Converter();
				Environment.ExitCode = DB_Converter.ConvertProductsDatabase(null) ? 0 : -2;
			}

			if (!skipUI)
			{
				try
				{
					Application.EnableVisualStyles();
					Application.Run(new MainForm());
				}
				catch (Exception ex)
				{
					Console.WriteLine("Failed to convert database: " + ex.Message);
					Environment.ExitCode = -1;
				}
			}
		}
	}
}
