/*
 * Checks how a StoredProcess is built from repository metadata and what its ExecutionContext
 * enforces. The tests cover keywords, server type, data sources and targets, output parameter
 * types, prompt defaults, paths that are not found and definitions that are malformed. They also
 * cover prompt lookup and validation, duplicate and missing prompts, result-type selection and
 * refusals, ordering by path, and change events on the design-time object. Context loads a stored
 * process, applies prompt name/value pairs and reads ExecutionContext, which is where the prompt
 * checks and result-type decisions surface as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using com.garretra.prompts;
using com.garretra.prompts.definitions;
using GARRETRA.BI.StoredProcessService;
using GARRETRA.BI.StoredProcessService.Data;
using GARRETRA.BI.StoredProcessService.Design.Events;
using GARRETRA.BI.StoredProcessService.Exceptions;
using GARRETRA.BI.StoredProcessService.Exec;
using GARRETRA.BI.StoredProcessService.OutputParameters;
using Xunit;
using Design = GARRETRA.BI.StoredProcessService.Design;

namespace Tests
{
	public class MetadataTests
	{
		/// <summary>
		/// An empty DataProviderInterface implementation that is enough to pass to
		/// ValidatePromptValues or to store in the ObjectKeeper; in these tests its presence alone
		/// turns validation on.
		/// </summary>
		class Provider : DataProviderInterface
		{
		}

		[Fact]
		public void LoadsTheDefinitionByPath()
		{
			StoredProcess sp = Repo.Load("Sales");
			Assert.Equal(new[] { "sales", "region" }, sp.Keywords);
			Assert.Equal(StoredProcess.ServerTypes.Workspace, Repo.Load("Spawned").ServerType);
			// DataSources is keyed by name, and the INDATA source is a GenericSource carrying a
			// content type.
			Assert.Equal("text/csv", ((GenericSource)sp.DataSources["INDATA"]).ContentType);
			Assert.Equal("urn:sales", ((XmlTarget)sp.DataTargets.Values[0]).SchemaTypeLocation.Namespace);
			Assert.Equal(OutputParameterType.Integer, sp.OutputParameters["TOTAL"].Type);
			// The lower-case "factor" still finds the default of 1.5, so prompt lookup ignores
			// case, as it does again in PromptValuesByName.
			Assert.Equal(1.5, sp.GetPromptValue("factor"));

			// Each source became a writer stream, so only BeginExecute may run it.
			Assert.Throws<InvalidOperationException>(() => sp.Execute());
		}

		[Theory]
		[InlineData("/Shared/Reports/Nothing")]
		[InlineData("/Elsewhere/Sales")]
		[InlineData("Sales")]
		public void NothingAtThePathIsNotFound(string path)
		{
			// The three cases are an unknown name, the right name in another folder and a bare
			// name with no folder path; none of them is resolved.
			Assert.Throws<StoredProcessNotFoundException>(() => new StoredProcess(Repo.User(), path));
		}

		[Theory]
		[InlineData("BadServer", typeof(MalformedDefinitionException))]
		[InlineData("BadPrompt", typeof(MalformedDefinitionException))]
		[InlineData("BadParameterType", typeof(MalformedDefinitionException))]
		[InlineData("BadFileref", typeof(ArgumentException))]
		public void DefinitionsThatCannotBeBuiltAreMalformed(string name, Type cause)
		{
			// The outer exception is always MalformedDefinitionException, and its InnerException
			// carries the cause, which for BadFileref is a plain ArgumentException.
			MalformedDefinitionException e = Assert.Throws<MalformedDefinitionException>(() => new StoredProcess(Repo.User(), "/Broken/" + name));
			Assert.IsType(cause, e.InnerException);
		}

		[Fact]
		public void PromptValuesByName()
		{
			StoredProcess sp = Repo.Load("Sales");
			// An unknown name reads as null rather than throwing.
			Assert.Null(sp.GetPromptValue("NOPE"));
			sp.SetPromptValue("region", "West");
			Assert.Equal("West", sp.GetPromptValue("REGION"));
			sp.SetPromptValue("RATIO", 0.25);
			Assert.Equal(0.25, sp.GetPromptValue("RATIO"));

			CultureInfo saved = CultureInfo.CurrentCulture;
			try
			{
				// Under de-DE the comma is the decimal separator, so the string "2,5" converts to
				// 2.5 and the object overload reports success with true; the culture is restored
				// in finally.
				System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
				Assert.True(sp.SetPromptValue("FACTOR", (object)"2,5"));
				Assert.Equal(2.5, sp.GetPromptValue("FACTOR"));
			}
			finally
			{
				System.Threading.Thread.CurrentThread.CurrentCulture = saved;
			}
			// The object overload returns false for a name that has no prompt.
			Assert.False(sp.SetPromptValue("UNKNOWN", (object)"1"));
		}

		[Fact]
		public void ValidatesPromptValues()
		{
			StoredProcess sp = Repo.Load("Sales");
			sp.ValidatePromptValues(new Provider());
			// The value "lots" for FACTOR is accepted here, and the failure shows up only in
			// validation, with a message that names FACTOR.
			sp.SetPromptValue("FACTOR", "lots");
			ApplicationException e = Assert.Throws<ApplicationException>(() => sp.ValidatePromptValues(new Provider()));
			Assert.Contains("FACTOR", e.Message);

			// Without a data provider in the ObjectKeeper nothing is validated.
			sp.ValidatePromptValues();
			// Storing a provider under this key is what makes the parameterless form validate.
			sp.UserContext.ObjectKeeper["com.garretra.prompts.dataProviderKey"] = new Provider();
			Assert.Throws<ApplicationException>(() => sp.ValidatePromptValues());
		}

		[Fact]
		public void EveryRunChecksThePrompts()
		{
			StoredProcess duplicateDefinition = Repo.Load("Sales");
			// The second REGION definition goes straight into the prompt group, so nothing objects
			// until ExecutionContext is read.
			duplicateDefinition.PromptValues.getPromptGroup().addPromptDefinition(new TextDefinition("REGION"));
			Assert.Equal("The PromptValues object contains the following duplicate definitions: REGION",
				Assert.Throws<InvalidOperationException>(() => duplicateDefinition.ExecutionContext).Message);

			StoredProcess missing = Repo.Load("Sales");
			// An empty string counts as no value for the required REGION prompt.
			missing.SetPromptValue("REGION", "");
			Assert.Equal("The following required prompt do not have values: REGION",
				Assert.Throws<InvalidOperationException>(() => missing.ExecutionContext).Message);

			StoredProcess caseOnly = Repo.Load("Sales");
			// "Region" differs from the existing REGION only in case, and the duplicate macro name
			// is reported in upper case.
			AddText(caseOnly, "Region", "W");
			Assert.Equal("The PromptValues object contains the following duplicate macro names: REGION",
				Assert.Throws<InvalidOperationException>(() => caseOnly.ExecutionContext).Message);

			// Names that the locale keeps apart but the invariant culture folds together.
			StoredProcess turkish = Repo.Load("Status");
			// Under tr-TR, "title" upper-cases to "TİTLE" with a dotted capital I, so it differs
			// from "TITLE", while the invariant culture gives "TITLE" for both.
			turkish.Locale = new CultureInfo("tr-TR");
			AddText(turkish, "title", "a");
			AddText(turkish, "TITLE", "b");
			Assert.Equal("The PromptValues object contains the duplicate name: TITLE",
				Assert.Throws<InvalidOperationException>(() => turkish.ExecutionContext).Message);
		}

		/// <summary>
		/// Sets the value directly on PromptValues, bypassing StoredProcess.SetPromptValue.
		/// </summary>
		static void AddText(StoredProcess sp, string name, string value)
		{
			TextDefinition d = new TextDefinition(name);
			sp.PromptValues.getPromptGroup().addPromptDefinition(d);
			sp.PromptValues.setPromptValue(d, value);
		}

		/// <summary>
		/// Prompts come as name, value pairs, so an even count of strings is expected.
		/// </summary>
		static ExecutionContext Context(string name, params string[] prompts)
		{
			StoredProcess sp = Repo.Load(name);
			for (int i = 0; i < prompts.Length; i += 2)
				sp.SetPromptValue(prompts[i], prompts[i + 1]);
			return sp.ExecutionContext;
		}

		[Fact]
		public void DecidesTheResultType()
		{
			Assert.Equal(ResultType.TransientPackage, Context("Sales").ResultType);
			// " stream " in lower case with spaces still selects Stream, so the setting is trimmed
			// and compared without regard to case.
			Assert.Equal(ResultType.Stream, Context("Sales", "_RESULT", " stream ").ResultType);
			// PACKAGE_TO_ARCHIVE with _ARCHIVE_PATH set to TEMPFILE stays a TransientPackage;
			// PACKAGE_TO_EMAIL gives Other, and Spawned with no prompts gives Status.
			Assert.Equal(ResultType.TransientPackage, Context("Sales", "_RESULT", "PACKAGE_TO_ARCHIVE", "_ARCHIVE_PATH", "TEMPFILE").ResultType);
			Assert.Equal(ResultType.Other, Context("Sales", "_RESULT", "PACKAGE_TO_EMAIL").ResultType);
			Assert.Equal(ResultType.Status, Context("Spawned").ResultType);
		}

		[Theory]
		[InlineData("Status", "PACKAGE_TO_ARCHIVE", "", "Prompts have _RESULT set to 'PACKAGE_TO_...', but the stored process does not return packages")]
		[InlineData("Status", "STREAM", "", "Prompts have _RESULT set to 'STREAM...', but the stored process does not return streams")]
		[InlineData("WksReport", "STREAM", "", "Workspace servers do not support streams")]
		[InlineData("WksReport", "PACKAGE_TO_ARCHIVE", "TEMPFILE", "Internal Error: Invalid Result type for workspace")]
		[InlineData("Sales", "PACKAGE_TO_REQUESTER", "", "'PACKAGE_TO_REQUESTER' is an invalid _RESULT setting for an STP server")]
		[InlineData("Sales", "PACKAGE_TO_WEBDAV", "", "WebDAV result requested, but no collection URL was defined.")]
		public void RefusesResultsTheServerCannotGive(string name, string result, string archivePath, string message)
		{
			// Each row pairs a stored process with a _RESULT value and an exact message;
			// _ARCHIVE_PATH is always passed, even when empty, and the refusal comes while the
			// context is built.
			NotSupportedException e = Assert.Throws<NotSupportedException>(() => Context(name, "_RESULT", result, "_ARCHIVE_PATH", archivePath));
			Assert.Equal(message, e.Message);
		}

		[Fact]
		public void OrdersAndComparesByPath()
		{
			StoredProcess sales = Repo.Load("Sales"), again = Repo.Load("Sales"), status = Repo.Load("Status");
			StoredProcess none = null;
			// Two loads of the same path compare equal and share a hash code; ordering follows the
			// path, so Sales sorts before Status and null sorts before any instance.
			Assert.True(sales == again && sales.GetHashCode() == again.GetHashCode());
			Assert.True(sales < status && !(status < sales) && none < sales && sales != none);
			// CompareTo given a string instead of a StoredProcess throws ArgumentException.
			Assert.Throws<ArgumentException>(() => sales.CompareTo("Sales"));
		}

		[Fact]
		public void DesignEditsRaisePropertyChanged()
		{
			Design.StoredProcess design = new Design.StoredProcess(Repo.User(), "/Shared/Reports/Status");
			List<Tuple<object, PropertyChangedEventArgs>> events = new List<Tuple<object, PropertyChangedEventArgs>>();
			// Events are recorded as sender and args so the test can check that the design object
			// itself is the sender.
			design.OutputParameters.OnPropertyChanged += (s, e) => events.Add(Tuple.Create(s, e));

			design.OutputParameters.Add(new Design.OutputParameters.OutputParameterDefinition("EXTRA"));
			Assert.Same(design, events[0].Item1);
			Assert.Equal("EXTRA", events[0].Item2.Key);

			design.OutputParameters.Remove("EXTRA");
			// Remove reports its change with the Clear action.
			Assert.Equal(PropertyChangedEventArgs.ChangeAction.Clear, events[1].Item2.Action);
			design.Dispose();
			design.OutputParameters.Clear();
			// After Dispose, Clear raises no event, so the count stays at the two from Add and
			// Remove.
			Assert.Equal(2, events.Count);
		}
	}
}
