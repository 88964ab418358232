/*
 * Tests the attribute objects that describe a SOA job, its command and its tasks, with no
 * scheduler involved. They pin which constructor arguments are refused and with which exception
 * type. They also pin which values reach the SessionStartInfo built from SoaJobAttributes, and how
 * an environment matrix maps to a dictionary and back.
 */
using System;
using System.Collections.Generic;
using Microsoft.Hpc.Scheduler.Session;
using Xunit;

namespace Mathworks.HpcServerSoaClient.Tests
{
	public class AttributesTests
	{
		[Fact]
		public void soaJobAttributesRefuseEmptyNamesAndBadUnitCounts()
		{
			Assert.Throws<ArgumentException>(() => new SoaJobAttributes("", null, null, "MdcsService", "job"));
			Assert.Throws<ArgumentException>(() => new SoaJobAttributes("localhost", null, null, "", "job"));
			Assert.Throws<ArgumentException>(() => new SoaJobAttributes("localhost", null, null, "MdcsService", ""));
			// A unit count of zero, minimum or maximum, is out of range. A minimum of 3 above a
			// maximum of 2 is refused as a plain ArgumentException instead.
			Assert.Throws<ArgumentOutOfRangeException>(() => new SoaJobAttributes("localhost", null, null, 0, 1, "MdcsService", "job"));
			Assert.Throws<ArgumentOutOfRangeException>(() => new SoaJobAttributes("localhost", null, null, 1, 0, "MdcsService", "job"));
			Assert.Throws<ArgumentException>(() => new SoaJobAttributes("localhost", null, null, 3, 2, "MdcsService", "job"));
		}

		[Fact]
		public void sessionStartInfoCarriesTheSetValuesOnly()
		{
			SessionStartInfo withUnits = new SoaJobAttributes("localhost", "user", "secret", 2, 4, "MdcsService", "job").getSessionStartInfo();
			// With unit counts given, JobTemplate stays null and the client connection timeout
			// comes out as 10000. Username and password are passed through as given.
			Assert.Equal(new object[] { "localhost", "MdcsService", "job", "user", "secret", 2, 4, null, 10000 },
				new object[] { withUnits.Headnode, withUnits.ServiceName, withUnits.ServiceJobName, withUnits.Username, withUnits.Password,
					withUnits.MinimumUnits, withUnits.MaximumUnits, withUnits.JobTemplate, withUnits.BrokerSettings.ClientConnectionTimeout });

			SessionStartInfo withTemplate = new SoaJobAttributes("localhost", null, null, "MdcsService", "job", "Template").getSessionStartInfo();
			// The template form leaves both unit counts at zero.
			Assert.Equal(new object[] { "Template", 0, 0 }, new object[] { withTemplate.JobTemplate, withTemplate.MinimumUnits, withTemplate.MaximumUnits });
		}

		[Fact]
		public void matlabJobAttributesRefuseEmptyCommandAndLocation()
		{
			Assert.Throws<ArgumentException>(() => new MatlabJobAttributes(1, "", "", "Job1", 10));
			Assert.Throws<ArgumentException>(() => new MatlabJobAttributes(1, "/bin/sh", "", "", 10));
			// The constructor without a timeout argument gives int.MaxValue.
			Assert.Equal(int.MaxValue, new MatlabJobAttributes(1, "/bin/sh", "", "Job1", new Dictionary<string, string>()).timeout);
		}

		[Fact]
		public void environmentVariableMatrixConvertsBothWays()
		{
			// Each matrix row holds a name and then its value.
			MatlabJobAttributes attributes = new MatlabJobAttributes(1, "/bin/sh", "", "Job1",
				new string[,] { { "A", "1" }, { "B", "2" } }, 10);

			Assert.Equal(new Dictionary<string, string> { { "A", "1" }, { "B", "2" } }, attributes.environmentVariables);
			Assert.Equal(new string[,] { { "A", "1" }, { "B", "2" } }, attributes.getEnvironmentVariables());
			// A row of three columns is refused. So is a repeated name, rather than the later
			// value overwriting the earlier one.
			Assert.Throws<ArgumentException>(() => attributes.setEnvironmentVariables(new string[,] { { "A", "1", "x" } }));
			Assert.Throws<ArgumentException>(() => attributes.setEnvironmentVariables(new string[,] { { "A", "1" }, { "A", "2" } }));
		}

		[Fact]
		public void taskAttributesRefuseEmptyLocations()
		{
			Assert.Throws<ArgumentException>(() => new TaskAttributes(1, "", "Task1.log"));
			Assert.Throws<ArgumentException>(() => new TaskAttributes(1, "Task1", ""));
		}
	}
}
