using System;
using System.Collections.Generic;
using System.Linq;
using NorroBex.Host;
using NorroBex.Modules.BomCraft;
using Sofa.Core.Catalog;
using Sofa.Core.Localization;
using Sofa.Core.Settings;
using Sofa.Core.Text;
using Sofa.Core.Util;
using Sofa.Core.UI;
using SolidWorks.Interop.sldworks;

namespace NorroBex.Modules.PackFlow
{
	/// <summary>One step: block id + options + control flags.</summary>
	public sealed class PfStep
	{
		public string BlockId { get; set; } = "";
		public bool Enabled { get; set; } = true;
		/// <summary>True: stop flow when this step errors. False: continue to next step.</summary>
		public bool StopOnError { get; set; } = true;
		/// <summary>true: ask the user (Yes/No) before this step.</summary>
		public bool PauseBefore { get; set; }
		public string Note { get; set; } = "";
		/// <summary>Block's own options object (typed in memory; after loading from JSON it is converted by <see cref="PfJson.Materialize"/>).</summary>
		public object Options { get; set; }
	}

	/// <summary>A named flow — contains steps + output settings.</summary>
	public sealed class PfFlow
	{
		public string Name { get; set; } = "";
		public string Description { get; set; } = "";
		public List<PfStep> Steps { get; set; } = new List<PfStep>();
		/// <summary>Output folder template (Folder, FolderName, FileName, Config, Flow, Prop tokens).</summary>
		public string OutputFolder { get; set; } = "{Folder}\\{FileName}_Package_{Date:yyyyMMdd}";
		/// <summary>Production multiplier (10x bom = create BOM for 10 copies).</summary>
		public double Multiplier { get; set; } = 1;
		public bool AskMultiplier { get; set; } = true;
		public bool OpenFolderAtEnd { get; set; } = true;
		public bool SaveReport { get; set; } = true;
		public string ReportName { get; set; } = "PackFlow_Report";
	}

	/// <summary>Module settings — flow library.</summary>
	public sealed class PfSettings
	{
		public const string SettingsProduct = "NorroBex";
		public const string SettingsName = "PackFlow";

		public int Version { get; set; } = 1;
		public List<PfFlow> Flows { get; set; } = new List<PfFlow>();
		public string LastFlow { get; set; } = "";

		public static PfSettings Load()
		{
			PfSettings s = SettingsStore.Load<PfSettings>(SettingsLocation.Resolve(SettingsProduct), SettingsName);
			// Deserialized settings may carry null lists. They are replaced with empty ones here
			// so callers can iterate Flows and Steps without null checks.
			if (s.Flows == null) s.Flows = new List<PfFlow>();
			foreach (PfFlow f in s.Flows) if (f.Steps == null) f.Steps = new List<PfStep>();
			return s;
		}

		public void Save() => Sofa.Core.Settings.SettingsStore.Save(Sofa.Core.Settings.SettingsLocation.Resolve(SettingsProduct), SettingsName, this);

		/// <summary>
		/// Names match ignoring case, and the first match wins. UniqueName uses the same
		/// comparison, so names that differ only in case count as duplicates.
		/// </summary>
		public PfFlow Find(string name)
			=> Flows.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>Flow file (.json) export/import — <c>{Format, Version, Flow}</c> envelope.</summary>
	public static class PfJson
	{
		public const string FormatId = "NorroBex.PackFlow";
		public const int FormatVersion = 1;

		public sealed class FlowFile
		{
			public string Format { get; set; }
			public int Version { get; set; }
			public PfFlow Flow { get; set; }
		}

		public static string Export(PfFlow flow)
			=> Json.SerializeIndented(new FlowFile { Format = FormatId, Version = FormatVersion, Flow = flow });

		/// <summary>Imports flow file. Step.Options arrives untyped from the serializer —
		/// <see cref="Materialize"/> converts it to the block's type.</summary>
		public static PfFlow Import(string json)
		{
			if (string.IsNullOrWhiteSpace(json)) throw new FormatException("Empty JSON");
			Dictionary<string, object> d = Json.ParseObject(json);
			PfFlow flow;
			// A top-level "Flow" key marks the envelope form. Anything else is read as a bare
			// PfFlow.
			if (d.ContainsKey("Flow"))
			{
				// A missing Format defaults to FormatId and is accepted. Version is not checked.
				string fmt = Json.Str(d, "Format", FormatId);
				if (!string.Equals(fmt, FormatId, StringComparison.OrdinalIgnoreCase))
					throw new FormatException("Unknown format: " + fmt);
				flow = Json.Deserialize<FlowFile>(json)?.Flow;
			}
			else
				flow = Json.Deserialize<PfFlow>(json);
			if (flow == null) throw new FormatException("No flow in JSON");
			if (flow.Steps == null) flow.Steps = new List<PfStep>();
			// Every step must have a BlockId, because the runner finds its block by this id.
			if (flow.Steps.Any(s => string.IsNullOrWhiteSpace(s.BlockId)))
				throw new FormatException("Step without BlockId");
			return flow;
		}

		/// <summary>Converts arbitrary <c>Step.Options</c> (dictionary/typed) to the block's typed options
		/// given by the Type argument, via a JSON round-trip.</summary>
		public static object Materialize(object raw, Type type)
		{
			if (raw == null || type == null) return null;
			// An object already of the target type is returned as the same instance.
			if (type.IsInstanceOfType(raw)) return raw;
			string json = Json.Serialize(raw);
			// Json.Deserialize is generic, so reflection is needed to call it with a type known
			// only at run time. The invocation wrapper is unwrapped so callers see the
			// serializer's own exception.
			System.Reflection.MethodInfo m = typeof(Json).GetMethod("Deserialize").MakeGenericMethod(type);
			try { return m.Invoke(null, new object[] { json }); }
			catch (System.Reflection.TargetInvocationException tie) { throw tie.InnerException ?? tie; }
		}

		/// <summary>
		/// This is a deep copy through serialization. The cloned Options come back untyped until
		/// materialized, and the clone throws like Import for a step without a BlockId.
		/// </summary>
		public static PfFlow Clone(PfFlow flow) => Import(Export(flow));

		/// <summary>&quot;Name (2)&quot;, &quot;Name (3)&quot; unique name.</summary>
		public static string UniqueName(IEnumerable<string> existing, string baseName)
		{
			HashSet<string> set = new HashSet<string>(existing ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
			if (!set.Contains(baseName)) return baseName;
			// Numbering starts at 2. For example, with "A" and "A (2)" taken, base "A" gives "A
			// (3)".
			for (int i = 2; ; i++)
				if (!set.Contains(baseName + " (" + i + ")")) return baseName + " (" + i + ")";
		}

		/// <summary>Fresh starter flow name (localized).</summary>
		public static string DefaultFlowName => L.IsTurkish ? "Üretim Paketi" : "Production Package";
	}

	/// <summary>Flow run result per step — report.</summary>
	internal sealed class PfBlockResult
	{
		public string Title;
		public string Status;
		public TimeSpan Elapsed;
		public int Errors, Warnings;
	}
}
