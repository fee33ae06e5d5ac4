/*
 * Checks that a data source's Fileref setter takes a name that follows the naming rule, that Name
 * reflects it, and that each of four refused names, null among them, throws the same
 * ArgumentException and leaves the earlier value in place.
 */
using System;
using GARRETRA.BI.StoredProcessService.Design.Data;
using Xunit;

namespace Tests
{
	public class DataSourceTests
	{
		[Fact]
		public void FilerefFollowsTheNamingRule()
		{
			GenericSource source = new GenericSource { Fileref = "INDATA" };
			Assert.Equal("INDATA", source.Name);

			XmlTarget target = new XmlTarget { Fileref = "_WEBOUT" };
			string[] refused = { "TOOLONGNAME", "9LIVES", "BAD-NAME", null };
			foreach (string fileref in refused)
			{
				ArgumentException e = Assert.Throws<ArgumentException>(() => target.Fileref = fileref);
				Assert.Equal("Source/Target Fileref must be a valid GARRETRA Fileref name.", e.Message);
			}
			// Every assignment in the loop above threw, so the value set at construction must
			// still be there.
			Assert.Equal("_WEBOUT", target.Name);
		}
	}
}
