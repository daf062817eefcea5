using System;
using System.Collections.Generic;
using Microsoft.Build;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Runtime.InteropServices;

namespace MinoNex.Tasks
{
	public unsafe partial class MinoNex : Task, IDisposable
	{
		protected string m_strMinoNexPath = null;
		public string MinoNexPath { get { return m_strMinoNexPath; } set { m_strMinoNexPath = value; } }

		protected String m_strPatchConfig = null;
		public string PatchConfiguration { get { return m_strPatchConfig; } set { m_strPatchConfig = value; } }

		protected String m_strProject = null;
		[Required]
		public string Project { get { return m_strProject; } set { m_strProject = value; } }

		protected String m_strProductConfig = null;
		public string ProductConfiguration { get { return m_strProductConfig; } set { m_strProductConfig = value; } }

		protected String m_strReleaseConfig = null;
		public string ReleaseConfiguration { get { return m_strReleaseConfig; } set { m_strReleaseConfig = value; } }


		protected String m_strOutDir = null;
		public string OutDir { get { return m_strOutDir; } set { m_strOutDir = value; } }

		protected String m_strBuildName = null;
		public string BuildName { get { return m_strBuildName; } set { m_strBuildName = value; } }

		protected string[] m_arrMergeModulePaths = null;
		public string[] MergeModulePath { get { return m_arrMergeModulePaths; } set { m_arrMergeModulePaths = value; } }

		protected string[] m_arrReleaseFlags = null;
		public string[] ReleaseFlags { get { return m_arrReleaseFlags; } set { m_arrReleaseFlags = value; } }

		protected ITaskItem[] m_arrPathVariables = null;
		public ITaskItem[] PathVariables { get { return m_arrPathVariables; } set { m_arrPathVariables = value; } }

		protected ITaskItem[] m_arrPreprocessorDefines = null;
		public ITaskItem[] PreprocessorDefines { get { return m_arrPreprocessorDefines; } set { m_arrPreprocessorDefines = value; } }

		protected string[] m_arrPrerequisitePaths = null;
		public string[] PrerequisitePath { get { return m_arrPrerequisitePaths; } set { m_arrPrerequisitePaths = value; } }

		protected ITaskItem[] m_arrPropertyOverrides = null;
		public ITaskItem[] PropertyOverrides { get { return m_arrPropertyOverrides; } set { m_arrPropertyOverrides = value; } }

		protected ITaskItem[] m_arrProjectOutputs = null;
		public ITaskItem[] OutputGroups { get { return m_arrProjectOutputs; } set { m_arrProjectOutputs = value; } }

		protected string m_strBuildType = null;
		public string Build { get { return m_strBuildType; } set { m_strBuildType = value; } }

		protected bool m_bCompressedOverridden = false;
		protected bool m_bCompressed;
		/// <summary>
		/// The setter also records that the value was given, so an unset property can be told apart
		/// from an explicit false.
		/// </summary>
		public bool BuildCompressed { [param: MarshalAs(UnmanagedType.U1)] set { m_bCompressedOverridden = true; m_bCompressed = value; } }

		protected bool m_bSetupExeOverridden = false;
		protected bool m_bSetupExe;
		/// <summary>
		/// The setter also records that the value was given, so an unset property can be told apart
		/// from an explicit false.
		/// </summary>
		public bool BuildSetupExe { [param: MarshalAs(UnmanagedType.U1)] set { m_bSetupExeOverridden = true; m_bSetupExe = value; } }

		protected ITaskItem[] m_arrMsiValidator = null;
		public ITaskItem[] RunMsiValidator { get { return m_arrMsiValidator; } set { m_arrMsiValidator = value; } }

		protected String m_strMsiVersion = null;
		public string MsiVersion { get { return m_strMsiVersion; } set { m_strMsiVersion = value; } }

		protected String m_strDotNetFrameworkVersion = null;
		public string DotNetFrameworkVersion { get { return m_strDotNetFrameworkVersion; } set { m_strDotNetFrameworkVersion = value; } }

		protected String m_strDotNetPath = null;
		public string DotNetUtilPath { get { return m_strDotNetPath; } set { m_strDotNetPath = value; } }

		protected String m_strProductVersion = null;
		public string ProductVersion { get { return m_strProductVersion; } set { m_strProductVersion = value; } }

		protected bool m_bRunUpgradeValidation = true;
		public bool RunUpgradeValidation { [return: MarshalAs(UnmanagedType.U1)] get { return m_bRunUpgradeValidation; } [param: MarshalAs(UnmanagedType.U1)] set { m_bRunUpgradeValidation = value; } }

		protected bool m_bStopOnError = false;
		public bool StopOnFirstError { [return: MarshalAs(UnmanagedType.U1)] get { return m_bStopOnError; } [param: MarshalAs(UnmanagedType.U1)] set { m_bStopOnError = value; } }

		protected string m_strDisk1Folder = null;
		[Output]
		public string Disk1Folder { get { return m_strDisk1Folder; } set { m_strDisk1Folder = value; } }

		protected bool m_bVerbose = false;
		public bool MinoNexVerboseOutput { [return: MarshalAs(UnmanagedType.U1)] get { return m_bVerbose; } [param: MarshalAs(UnmanagedType.U1)] set { m_bVerbose = value; } }

		protected string m_strMSIPackageName = null;
		[Output]
		public string MSIPackageFileName { get { return m_strMSIPackageName; } set { m_strMSIPackageName = value; } }

		protected String m_strSummaryInfoComments = null;
		[Output]
		public string SummaryInfoComments { get { return m_strSummaryInfoComments; } set { m_strSummaryInfoComments = value; } }

		protected String m_strDigCertPassword = null;
		public string DigitalCertificatePassword { get { return m_strDigCertPassword; } set { m_strDigCertPassword = value; } }

		protected string m_strRegAsm = null;
		protected string m_strInstallUtilLib = null;
		protected Dictionary<string, string> m_dPathVariables = null;
		protected string m_strReleaseFlags = null;
		protected List<string> m_vecMergeModulePaths = null;
		protected List<string> m_vecPrerequisitePaths = null;
		protected Dictionary<string, string> m_dPreprocessor = null;
		protected Dictionary<string, string> m_dPropertyOverrides = null;
		protected Dictionary<string, Dictionary<string, List<ITaskItem>>> m_dProjectOutputGroups = null;
		protected Boolean m_bIsExpress = false;
		protected Boolean m_bLimited = false;
		protected Int32 m_lWarningCount = 0;
		protected Int32 m_lErrorCount = 0;
		protected IsCoCreate.IsCoCreator m_Is = null;
		protected CTaskBuildEvent* m_pTbe = null;
		protected static readonly ResourceManager m_rmMessages = new ResourceManager(typeof(MinoNex));

		public MinoNex()
		{
			m_pTbe = CTaskBuildEvent.Create(this);
		}

		public override bool Execute()
		{
			ComInit com;
			Module1.InitializeCom(&com);
			ATL.BuildPtr build;
			Module1.InitPointer(&build);
			try
			{
				if (ValidateOptions())
				{
					WriteLogHeader();
					RunBuild(&build);
				}
			}
			catch (COMException e)
			{
				Error(122, e.ErrorCode);
			}
			finally
			{
				// The build object is released before the modules that hold its code are freed.
				ISWIBuild.IBuild* pBuild = Module1.GetPointer(&build);
				if (pBuild != null)
					pBuild->lpVtbl->Release(pBuild);
				if (m_Is != null)
					m_Is.Dispose();
				Module1.UninitializeCom(&com);
			}

			Msg(123, m_lErrorCount, m_lWarningCount);
			return m_lErrorCount == 0;
		}

		/// <summary>
		/// Creates the build object from IsWiBuild.dll in MinoNexPath, hands it every setting that
		/// validation prepared, runs the build with this task's event sink and reads back what it
		/// built. A failed HRESULT from the engine throws (hrx).
		/// </summary>
		private void RunBuild(ATL.BuildPtr* build)
		{
			Guid clsid = ISWIBuild.IBuild.CLSID;
			Guid iid = ISWIBuild.IBuild.IID;
			int hrCreate = m_Is.CreateInstance("IsWiBuild.dll", (_GUID*)&clsid, (_GUID*)&iid, (void**)Module1.GetAddress(build));
			if (hrCreate < 0)
			{
				Error(121, MinoNexPath, hrCreate);
				return;
			}

			ISWIBuild.IBuild* pBuild = Module1.GetPointer(build);
			ISWIBuild.IBuild.Vtbl* v = pBuild->lpVtbl;
			hrx hr;
			PutString(pBuild, v->put_ProjectFile, Project);
			PutString(pBuild, v->put_ProductConfiguration, ProductConfiguration);
			PutString(pBuild, v->put_ReleaseConfiguration, ReleaseConfiguration);
			PutString(pBuild, v->put_PatchConfiguration, PatchConfiguration);
			PutString(pBuild, v->put_BuildName, BuildName);
			PutString(pBuild, v->put_OutDir, OutDir);
			PutString(pBuild, v->put_ReleaseFlags, m_strReleaseFlags);
			foreach (string str in m_vecMergeModulePaths)
				PutString(pBuild, v->AddMergeModulePath, str);
			foreach (string str in m_vecPrerequisitePaths)
				PutString(pBuild, v->AddPrerequisitePath, str);
			foreach (KeyValuePair<string, string> pair in m_dPreprocessor)
				PutPair(pBuild, v->AddPreprocessorDefine, pair.Key, pair.Value);
			foreach (KeyValuePair<string, string> pair in m_dPropertyOverrides)
				PutPair(pBuild, v->AddPropertyOverride, pair.Key, pair.Value);
			PutString(pBuild, v->put_BuildType, Build);
			// Compression and setup.exe are handed over only when they were given, so that the
			// release keeps its own choice otherwise.
			if (m_bCompressedOverridden)
				Module1.InitHResult(&hr, v->put_Compressed(pBuild, Module1.ToVariantBool(m_bCompressed)));
			if (m_bSetupExeOverridden)
				Module1.InitHResult(&hr, v->put_SetupExe(pBuild, Module1.ToVariantBool(m_bSetupExe)));
			PutString(pBuild, v->put_MsiValidators, RunMsiValidatorString);
			PutString(pBuild, v->put_MsiVersion, MsiVersion);
			PutString(pBuild, v->put_DotNetFrameworkVersion, DotNetFrameworkVersion);
			PutString(pBuild, v->put_RegAsm, m_strRegAsm);
			PutString(pBuild, v->put_InstallUtilLib, m_strInstallUtilLib);
			PutString(pBuild, v->put_ProductVersion, ProductVersion);
			Module1.InitHResult(&hr, v->put_RunUpgradeValidation(pBuild, Module1.ToVariantBool(m_bRunUpgradeValidation)));
			Module1.InitHResult(&hr, v->put_StopOnFirstError(pBuild, Module1.ToVariantBool(m_bStopOnError)));
			PutString(pBuild, v->put_DigitalCertificatePassword, DigitalCertificatePassword);

			Module1.InitHResult(&hr, v->Build(pBuild, Module1.AsInterface((ISWIBuild.IBuildEvent*)m_pTbe)));

			Disk1Folder = GetString(pBuild, v->get_Disk1Folder);
			MSIPackageFileName = GetString(pBuild, v->get_MsiPackageFileName);
			SummaryInfoComments = GetString(pBuild, v->get_SummaryInfoComments);
		}

		/// <summary>
		/// Holds a setting in a BSTR for the engine; an unset setting is a null BSTR.
		/// </summary>
		private static char* ToBstr(ATL.CComBSTR* bstr, string value)
		{
			Module1.ConstructBstr(bstr);
			fixed (char* p = value)
				Module1.AssignBstr(bstr, p);
			return Module1.GetBstr(bstr);
		}

		private static void PutString(ISWIBuild.IBuild* pBuild, delegate* unmanaged<ISWIBuild.IBuild*, char*, int> put, string value)
		{
			ATL.CComBSTR bstr;
			try
			{
				hrx hr;
				Module1.InitHResult(&hr, put(pBuild, ToBstr(&bstr, value)));
			}
			finally
			{
				Module1.FreeBstr(&bstr);
			}
		}

		private static void PutPair(ISWIBuild.IBuild* pBuild, delegate* unmanaged<ISWIBuild.IBuild*, char*, char*, int> put, string name, string value)
		{
			ATL.CComBSTR bstrName;
			ATL.CComBSTR bstrValue;
			try
			{
				hrx hr;
				Module1.InitHResult(&hr, put(pBuild, ToBstr(&bstrName, name), ToBstr(&bstrValue, value)));
			}
			finally
			{
				Module1.FreeBstr(&bstrName);
				Module1.FreeBstr(&bstrValue);
			}
		}

		private static string GetString(ISWIBuild.IBuild* pBuild, delegate* unmanaged<ISWIBuild.IBuild*, char**, int> get)
		{
			ATL.CComBSTR bstr;
			Module1.ConstructBstr(&bstr);
			try
			{
				hrx hr;
				Module1.InitHResult(&hr, get(pBuild, (char**)&bstr));
				return Module1.IsBstrNull(&bstr) ? null : new String(Module1.GetBstr(&bstr));
			}
			finally
			{
				Module1.FreeBstr(&bstr);
			}
		}

		/// <summary>
		/// The message with this id from the table that ships with the task (MinoNex.Tasks.resx).
		/// </summary>
		public String LoadStringA(uint message)
		{
			return m_rmMessages.GetString(message.ToString(CultureInfo.InvariantCulture));
		}

		public unsafe void Note(char* message)
		{
			// Verbose mode raises notes to normal importance; otherwise they are logged at low
			// importance and hidden at default verbosity.
			if (m_bVerbose)
			{
				this.Log.LogMessage(new String(message));
			}
			else
			{
				this.Log.LogMessage(MessageImportance.Low, new String(message));
			}
		}

		public void Note(int message, params object[] args)
		{
			String str = LoadStringA((uint)message);
			if (m_bVerbose)
			{
				this.Log.LogMessage(str, args);
			}
			else
			{
				this.Log.LogMessage(MessageImportance.Low, str, args);
			}
		}

		public unsafe void Msg(char* message)
		{
			this.Log.LogMessage(new String(message));
		}

		public void Msg(int message, params object[] args)
		{
			this.Log.LogMessage(LoadStringA((uint)message), args);
		}

		public unsafe void Warn(char* message)
		{
			// Warnings and errors are counted as they are logged so totals can be reported after
			// validation.
			m_lWarningCount++;
			this.Log.LogWarning(new String(message));
		}

		public void Warn(int message, params object[] args)
		{
			m_lWarningCount++;
			this.Log.LogWarning(LoadStringA((uint)message), args);
		}

		public unsafe void Error(char* message)
		{
			m_lErrorCount++;
			this.Log.LogError(new String(message));
		}

		public void Error(int message, params object[] args)
		{
			m_lErrorCount++;
			this.Log.LogError(LoadStringA((uint)message), args);
		}

		public List<ITaskItem> ResolveProjectOutputGroup(string strProject, string strGroup)
		{
			//  resolve output group string format is:
			//  <PROJECT_NAME>; <GROUP_NAME>

			//explicitly lower case the strGroup
			string grp = strGroup.ToLowerInvariant();

			//Resolve Project Output Group to Group -> Array Of ITaskItems
			//check if this Project exists in Group table
			if (!m_dProjectOutputGroups.ContainsKey(strProject))
			{

				Error(119, strProject, strGroup);
				return null;
			}

			//grab all the outputs for this project
			Dictionary<string, List<ITaskItem>> groups = m_dProjectOutputGroups[strProject];

			//see if we can find the group in this project
			if (groups != null && groups.ContainsKey(grp))
			{
				// Callers always get a list back, never null, once the project is known; a null is
				// returned only for an unknown project, after logging an error.
				if (null == groups[grp])
					return new List<ITaskItem>();

				return groups[grp];
			}

			Note(120, strProject, strGroup);
			return new List<ITaskItem>();
		}

		public string GetPathVariable(string strPathVariable)
		{
			//We want the path variables in <PathVariable> format

			//if we got a match return it
			if (strPathVariable.StartsWith("<") && strPathVariable.EndsWith(">"))
				strPathVariable = strPathVariable.Substring(1, strPathVariable.Length - 2);

			//if the caller gives us an empty path return all the pathvariable keys in a comma-separated format
			if (String.IsNullOrEmpty(strPathVariable))
			{
				return String.Join(",", m_dPathVariables.Keys);
			}

			//ok they call we they want a particular one
			if (m_dPathVariables.ContainsKey(strPathVariable))
				return m_dPathVariables[strPathVariable];

			return null;
		}

		protected string RunMsiValidatorString
		{
			get
			{
				if (RunMsiValidator == null)
					return null;

				List<string> validators = new List<string>();

				foreach (ITaskItem arg in RunMsiValidator)
				{
					validators.Add(arg.ToString());
				}

				return String.Join(";", validators);
			}
		}


		[return: MarshalAs(UnmanagedType.U1)]
		protected bool ValidateOptions()
		{
			Boolean bRet = true;

			// The tool path is checked first and is the only early exit, because the creator built
			// on the next line needs a confirmed path.
			if (!ValidateMinoNexPath())
			{
				Error(101, MinoNexPath);
				return false;
			}
			m_Is = new IsCoCreate.IsCoCreator(MinoNexPath);

			// Every later check runs even after a failure so that one build reports all bad
			// settings at once.
			if (!ValidateProjectFile())
			{
				Error(102, Project);
				bRet = false;
			}

			if (!ValidateReleaseOrPatchConfig())
			{
				Error(147);
				bRet = false;
			}

			if (!ValidateOutDir())
			{
				Error(103, OutDir);
				bRet = false;
			}

			if (!ValidateMergeModulePaths())
			{
				Error(104);
				bRet = false;
			}

			// The result is not used; prerequisite paths are copied without any existence check,
			// so this step cannot fail the validation.
			ValidatePrerequisitePaths();

			if (!ValidateReleaseFlags())
				bRet = false;
			if (!ValidatePathVariables())
				bRet = false;
			if (!ValidatePreprocessorDefines())
				bRet = false;
			if (!ValidatePropertyOverrides())
				bRet = false;
			if (!ValidateOutputGroups())
				bRet = false;

			if (!ValidateBuildType())
			{
				Error(105, Build);
				bRet = false;
			}


			if (!ValidateMsiValidator())
			{
				Error(106, RunMsiValidator);
				bRet = false;
			}

			if (!ValidateTriceSpecificProperties())
				bRet = false;

			return bRet;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		protected bool ValidateMinoNexPath()
		{
			// With no path given, the registry install location is tried first, then each PATH
			// entry in order; the first folder that holds IsWiBuild.dll is kept in
			// MinoNexPath.
			if (String.IsNullOrEmpty(MinoNexPath))
			{
				// try to find MinoNex via registry
				using Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine?.OpenSubKey("SOFTWARE\\MinoNex\\31.0\\Professional");

				if (null != key)
				{
					string strValue = key.GetValue("Install Location") as string;

					if (!String.IsNullOrEmpty(strValue))
					{
						// The registry holds the install root, while the build library sits in its
						// System subfolder.
						strValue = Path.Combine(strValue, "System");

						if (VerifyMinoNexPath(strValue))
						{
							MinoNexPath = strValue;

							return true;
						}
					}
				}

				// try to find MinoNex via PATH
				string strPath = System.Environment.GetEnvironmentVariable("PATH");

				if (String.IsNullOrEmpty(strPath))
				{
					return false;
				}

				// Path.PathSeparator is ';' on Windows, so "C:\a;;C:\b" splits into three entries
				// and the empty middle one is skipped.
				char[] chrs = { Path.PathSeparator };
				string[] strArray = strPath.Split(chrs);

				for (int i = 0; i < strArray.Length; i++)
				{
					string strPathStr = strArray[i];

					if (!String.IsNullOrEmpty(strPathStr) && VerifyMinoNexPath(strPathStr))
					{
						MinoNexPath = strPathStr;

						return true;
					}
				}

				return false;
			}

			return VerifyMinoNexPath(MinoNexPath);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		protected bool ValidateReleaseOrPatchConfig()
		{
			// Exactly one of release or patch configuration must be set; both empty and both set
			// are rejected alike.
			if ((String.IsNullOrEmpty(ReleaseConfiguration)) && (String.IsNullOrEmpty(PatchConfiguration)))
				return false;

			if (!String.IsNullOrEmpty(ReleaseConfiguration) && !String.IsNullOrEmpty(PatchConfiguration))
				return false;

			return true;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		protected bool ValidateProjectFile()
		{
			if (String.IsNullOrEmpty(Project))
				return false;

			// The project path is made absolute against the current directory and written back, so
			// later steps see the full path.
			Project = Path.GetFullPath(Project);

			return File.Exists(Project);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		protected bool ValidateOutDir()
		{
			// An unset folder is allowed so that the build can choose where to put its output.
			if (String.IsNullOrEmpty(OutDir))
				return true; //if the output dir isn't defined allow the builds to redirect it to somewhere they want

			//enable macros in the product config when the project file is loaded, if true then
			//we're off the hook
			if (!Directory.Exists(OutDir) && (OutDir[0] != '<' || !OutDir.Contains(@">")))
				return false;
			else
				return true;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		protected bool ValidateMergeModulePaths()
		{
			// The list is rebuilt on each call, so only folders that exist are kept; a missing
			// folder is left out with a warning and makes the result false.
			m_vecMergeModulePaths = new List<string>();

			if (MergeModulePath == null)
				return true;

			bool bRet = true;
			for (int i = 0; i < MergeModulePath.GetLength(0); i++)
			{
				string str = MergeModulePath[i];
				if (!Directory.Exists(str))
				{
					bRet = false;
					Warn(107, str);
				}
				else
				{
					m_vecMergeModulePaths.Add(str);
				}
			}

			return bRet;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		protected bool ValidatePrerequisitePaths()
		{
			m_vecPrerequisitePaths = new List<string>();

			if (PrerequisitePath == null)
				return true;

			for (int i = 0; i < PrerequisitePath.GetLength(0); i++)
			{
				string str = PrerequisitePath[i];
				m_vecPrerequisitePaths.Add(str);
			}

			return true;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		protected bool ValidateReleaseFlags()
		{
			// The joined string starts empty so callers see "" rather than null when no flags are
			// given.
			m_strReleaseFlags = "";

			if (ReleaseFlags == null)
				return true;

			bool bRet = true;
			for (int i = 0; i < ReleaseFlags.GetLength(0); i++)
			{
				String str = ReleaseFlags[i];
				// A flag holding a space is reported but still joined, for example {"A","B"}
				// becomes "A;B".
				if (str.IndexOf(" ") >= 0)
				{
					bRet = false;
					Error(108, str);
				}
			}
			m_strReleaseFlags = String.Join(";", ReleaseFlags);

			return bRet;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		protected bool ValidatePathVariables()
		{
			m_dPathVariables = new Dictionary<string, string>();

			if (PathVariables == null)
				return true;

			bool bRet = true;			

			for (int i = 0; i < PathVariables.GetLength(0); i++)
			{
				ITaskItem item = PathVariables[i];

				// Items without the metadata named in the call are rejected before the folder
				// check; an item's ToString value is the folder the variable points to.
				if (String.IsNullOrEmpty(item.GetMetadata("PathVariable")))
				{
					bRet = false;
					Error(109, item, "PathVariable");
					continue;
				}
				else if (!Directory.Exists(item.ToString()))
				{
					bRet = false;
					Error(110, item.GetMetadata("PathVariable"), item);
					continue;
				}

				string strVar = item.GetMetadata("PathVariable");
				string strDir = item.ToString();

				// A repeated variable name is warned about here, and the later folder replaces the
				// earlier one.
				if (m_dPathVariables.ContainsKey(strVar))
					Warn(111, strVar, strDir);

				m_dPathVariables[strVar] = strDir;
			}

			return bRet;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		protected bool ValidatePreprocessorDefines()
		{
			m_dPreprocessor = new Dictionary<string, string>();

			if (PreprocessorDefines == null)
				return true;

			bool bRet = true;
			
			for (int i = 0; i < PreprocessorDefines.GetLength(0); i++)
			{
				ITaskItem item = PreprocessorDefines[i];

				// Each define needs a Token metadata value as its name; the item itself supplies
				// the value.
				if (String.IsNullOrEmpty(item.GetMetadata("Token")))
				{
					bRet = false;
					Error(112, item, "Token");
					continue;
				}

				string strVar = item.GetMetadata("Token");
				string strValue = item.ToString();

				// A repeated token is warned about here, and the later value replaces the earlier one.
				if (m_dPreprocessor.ContainsKey(strVar))
					Warn(113, strVar, strValue);

				m_dPreprocessor[strVar] = strValue;				
			}
			return bRet;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		protected bool ValidatePropertyOverrides()
		{
			m_dPropertyOverrides = new Dictionary<string, string>();

			if (PropertyOverrides == null)
				return true;

			bool bRet = true;

			for (int i = 0; i < PropertyOverrides.GetLength(0); i++)
			{
				ITaskItem item = PropertyOverrides[i];

				// Each override needs a Property metadata value as its name; the item itself
				// supplies the value.
				if (String.IsNullOrEmpty(item.GetMetadata("Property")))
				{
					bRet = false;
					Error(145, item, "Property");
					continue;
				}

				string strVar = item.GetMetadata("Property");
				string strValue = item.ToString();

				// A repeated property name is warned about here, and the later value replaces the
				// earlier one.
				if (m_dPropertyOverrides.ContainsKey(strVar))
					Warn(146, strVar, strValue);

				m_dPropertyOverrides[strVar] = strValue;
			}
			return bRet;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		protected bool ValidateOutputGroups()
		{
			//match up the output groups to the project files....
			m_dProjectOutputGroups = new Dictionary<string, Dictionary<string, List<ITaskItem>>>();

			if (OutputGroups == null)
				return true;

			bool bRet = true;
			for (int i = 0; i < OutputGroups.GetLength(0); i++)
			{
				string strProject = null;
				string strGroup = null;

				ITaskItem item = OutputGroups[i];

				//FinalOutputPath exists only for Project Outputs groups
				string strFinalOutputPathKeyOut = "FinalOutputPath";
				
				//FullPath exists for both Project Outputs and Regular Files
				string strFullPathKeyOut = "FullPath";

				strProject = item.GetMetadata("Name");
				strGroup = item.GetMetadata("OutputGroup").ToLowerInvariant();
				string strProjectFileName = item.GetMetadata(strFinalOutputPathKeyOut);
				string strFileName;

				//Use the Project's FinalOutPutPath if it exists and if the file 
				//actually exists on the disk.
				//Use the FullPath otherwise.
				//This only applies to Project Outputs

				if (!String.IsNullOrEmpty(strProjectFileName) && System.IO.File.Exists(strProjectFileName))
				{
					strFileName = strProjectFileName;
				}
				else
				{
					strFileName = item.GetMetadata(strFullPathKeyOut);
				}

				//bad use must stage outputs w/ a name
				if (String.IsNullOrEmpty(strProject))
				{
					Error(114, item, "Name");
					bRet = false;
					continue;
				}

				//No outputgroup staged so add a null entry,  this project
				//is only used for redirect, we don't pull in any of its outputs
				if (String.IsNullOrEmpty(strGroup))
				{
					//since we only do one pass to update the project outputs duplicate
					//names must be handled up front.
					if (m_dProjectOutputGroups.ContainsKey(strProject))
					{
						bRet = false;
						Error(115, item, strProject, "OutputGroup");
						continue;
					}

					Warn(116, item, strProject, "OutputGroup");
					m_dProjectOutputGroups.Add(strProject, null);
					continue;
				}

				//The Output must exist on the disk(file and/or project output path)
				if (!System.IO.File.Exists(strFileName))
				{
					// This skips the item without clearing bRet, so a missing output file logs an
					// error but does not by itself make the validation return false.
					Error(117, item, strProject, strGroup);
					continue;
				}				

				//get the project from the table it may exist now..
				Dictionary<string, List<ITaskItem>> projOutputs;
				// Entries are looked up before they are added so several items naming the same
				// project and group collect into one list in staging order.
				if (m_dProjectOutputGroups.ContainsKey(strProject))
				{
					projOutputs = m_dProjectOutputGroups[strProject];
					// A project staged earlier without an output group is used for redirection
					// only, so an item that stages it again with a group is rejected.
					if (null == projOutputs)
					{
						bRet = false;
						Error(115, item, strProject, "OutputGroup");
						continue;
					}
				}
				else
				{
					projOutputs = new Dictionary<string, List<ITaskItem>>();
					m_dProjectOutputGroups.Add(strProject, projOutputs);
				}

				List<ITaskItem> items;
				if (projOutputs.ContainsKey(strGroup))
				{
					items = projOutputs[strGroup];
				}
				else
				{
					items = new List<ITaskItem>();
					projOutputs.Add(strGroup, items);
				}

				items.Add(item);
			}

			return bRet;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		protected bool ValidateBuildType()
		{
			// An empty build type is taken to mean "Complete" and is written back to Build before
			// the check.
			if (String.IsNullOrEmpty(Build))
				Build = "Complete";

			// The comparison is case-sensitive, so "complete" is rejected.
			if (Build != "Complete" && Build != "Compile" && Build != "Tables" && Build != "FilesAndTables" && Build != "UpgradeOnly")
				return false;

			return true;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		protected bool ValidateMsiValidator()
		{
			if (RunMsiValidator == null)
				return true;

			//make sure the validator exist, runt time will verify the resource is actually present in the build
			foreach (ITaskItem item in RunMsiValidator)
			{
				if (!File.Exists(item.ToString()))
				{
					// The first missing validator ends the check, so later ones are not looked at.
					return false;
				}
			}
			return true;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		protected bool ValidateDotNetPath()
		{
			//FX utils are optional
			if (String.IsNullOrEmpty(DotNetUtilPath))
				return true;

			//doesn't exist
			if (!Directory.Exists(DotNetUtilPath))
				return false;

			//given a path validate the directory
			m_strRegAsm = Path.Combine(DotNetUtilPath, "RegAsm.exe");
			m_strInstallUtilLib = Path.Combine(DotNetUtilPath, "InstallUtilLib.dll");

			return File.Exists(m_strRegAsm) && File.Exists(m_strInstallUtilLib);
		}

		[return: MarshalAs(UnmanagedType.U1)]
		protected bool ValidateTriceSpecificProperties()
		{
			// The .NET utilities are optional, but a folder that is given must hold both of them.
			if (!ValidateDotNetPath())
			{
				Error(144, DotNetUtilPath);
				return false;
			}

			return true;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		protected bool VerifyMinoNexPath(string strPath)
		{
			// Every candidate folder is noted, so verbose logs show each place that was searched.
			Note(118, strPath);

			if (File.Exists(Path.Combine(strPath, "IsWiBuild.dll")))
			{
				Note(143, "IsWiBuild.dll");
				return true;
			}

			return false;
		}

		protected void WriteLogHeader()
		{
			//build type
			if (m_bLimited)
				Msg(149);
			else if (m_bIsExpress)
				Msg(125);
			else
				Msg(126);

			//build name
			Msg(127);

			//build folder
			Msg(128);

			//product version
			Msg(129);

			//exe,msi, compressed
			Msg(130);
		}

		#region IDisposable Members

		/// <summary>
		/// Frees the event sink and its handle to this task; a second call finds nothing to free.
		/// </summary>
		protected void ReleaseNativeResources()
		{
			if (m_pTbe != null)
			{
				CTaskBuildEvent.Delete(m_pTbe);
				m_pTbe = null;
			}
		}

		/// <summary>
		/// Native resources are released only on an explicit Dispose; a call with false does
		/// nothing.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				ReleaseNativeResources();
			}
		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion
	}
}
