using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Reflection;
using OrganicBit.Zip;
using log4net;

namespace Pelbeza.Handlers.Update
{
	/// <summary>
	/// Summary description for FileUtils.
	/// </summary>
	public class FileUtils
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public FileUtils()
		{
		}
	
		/// <summary>
		/// Formats a filename so that it can be used for the version, md5 file names
		/// </summary>
		/// <param name="localFilename">The file we need to parse</param>
		/// <returns>"Filename Without Extension".&quot;Major&quot;.&quot;Minor&quot;.&quot;Revsion&quot; i.e. Livestation.4.5.33</returns>
		public static string ParseFilenameForVersion(string localFilename)
		{
			string[] words = localFilename.Split('.');
			return String.Format("{0}.{1}.{2}.{3}", words[0], words[1], words[2], words[3]);
		}

		public static void UnzipIntoCwd(string zipFileName)
		{
			ZipReader reader = new ZipReader(zipFileName);
			log.DebugFormat("Archive: {0}", zipFileName);
			log.Debug(reader.Comment);
			int count;
			byte[] buffer = new byte[4096];
			string baseDir = Path.GetFullPath(Directory.GetCurrentDirectory());
			if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				baseDir += Path.DirectorySeparatorChar;
			}
			// Iterate over the entries in the zip file and create any necessary directories
			while (reader.MoveNext()) {
				ZipEntry entry = reader.Current;
				string entryPath = ResolveEntryPath(baseDir, entry.Name);
				if (entryPath == null)
				{
					log.WarnFormat("Skipping entry outside the extraction directory: {0}", entry.Name);
					continue;
				}
				string directory = Path.GetDirectoryName(entryPath);
				if (!String.IsNullOrEmpty(directory) && !Directory.Exists(directory))
				{
					log.DebugFormat("New directory {0}", directory);
					Directory.CreateDirectory(directory);
				}
			}
			reader.Reset();
			while (reader.MoveNext())
			{
				ZipEntry entry = reader.Current;
				string entryPath = ResolveEntryPath(baseDir, entry.Name);
				if (entryPath == null)
				{
					continue;
				}
				if (entry.IsDirectory)
				{
					if (!Directory.Exists(entryPath))
					{
						log.DebugFormat("New directory {0}", entry.Name);
						Directory.CreateDirectory(entryPath);
					}
					continue;
				}
				log.DebugFormat("Extracting {0}", entry.Name);
				FileStream fileStream = File.Open(entryPath, FileMode.Create);
				while ((count = reader.Read(buffer, 0, buffer.Length)) > 0)
				{
					fileStream.Write(buffer, 0, count);
				}
				fileStream.Close();
			}
			reader.Close();
		}

		// Returns the full path of an archive entry, or null if it lies outside baseDir
		private static string ResolveEntryPath(string baseDir, string entryName)
		{
			string fullPath = Path.GetFullPath(Path.Combine(baseDir, entryName));
			if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)
				&& !String.Equals(fullPath + Path.DirectorySeparatorChar, baseDir, StringComparison.OrdinalIgnoreCase))
			{
				return null;
			}
			return fullPath;
		}
		
		//Checks the md5 file and returns if the checksum is the same or not
		//Used to determine if an update is valid
		public static bool checkMD5(string localFilename, string md5Filename)
		{
			return(getMd5OfFile(localFilename) == parseMd5sumFile(md5Filename));
		}

		//Returns the checksum stored at the start of the md5sum file pointed to by filename
		private static string parseMd5sumFile(string filename)
		{
			StreamReader sr = new StreamReader(filename);
			String line = sr.ReadToEnd();
			sr.Close();
			return(line.Substring(0,32));
		}
		
		// Obtains an MD5 of the file specified
		// Returns an string of the form: "5b2d36630ac01937b45012005b6252f3"
		private static string getMd5OfFile(string filename)
		{
			StringBuilder md5Builder = new StringBuilder();
			FileStream file = new FileStream(filename, FileMode.Open);
			byte[] md5Hash = new MD5CryptoServiceProvider().ComputeHash(file);
			file.Close();
			foreach (byte b in md5Hash)
                md5Builder.Append(b.ToString("x2"));
			return(md5Builder.ToString());
		}

		
		public static string GetCyvidexVersion()
		{
						
			// Obtain the file version of Cyvidex.exe in the program's folder
			FileVersionInfo fileVersion;

			// Getting "Cyvidex.exe" instead of Argv[0] because in setup Argv[0] is the name of
			// the setup project.
			fileVersion = FileVersionInfo.GetVersionInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cyvidex.exe"));


			return fileVersion.FileVersion;
		}

		
		public static string GetVersion()
		{
			// Obtain the file version of the entry assembly
			FileVersionInfo fileVersion;
			fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
			return fileVersion.FileVersion;
		}
		
		
		public static int CompareVersions( String s1, String s2)
		{
			for (int i = 0; i < s1.Length; i++)
			{
				char c = s1[i];
				if (c != '.'  &&  ! Char.IsDigit(c))
				{
					s1 = s1.Substring(0, i);
					break;
				}
			}
			for (int i = 0; i < s2.Length; i++)
			{
				char c = s2[i];
				if (c != '.'  &&  ! Char.IsDigit(c))
				{
					s2 = s2.Substring(0, i);
					break;
				}
			}
			char[] PERIOD = {'.'};
			String[] version1 = s1.Split(PERIOD);
			String[] version2 = s2.Split(PERIOD);
			for (int i = 0; i < version1.Length; i++)
			{
				if (i >= version2.Length) return 1;
				int a = Int32.Parse(version1[i]);
				int b = Int32.Parse(version2[i]);
				if (a != b) return a - b;
			}
			return version1.Length - version2.Length;
		}

	}
}
