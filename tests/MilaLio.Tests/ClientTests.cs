/*
 * Loads the built WPF client assembly into the test process and reads its generated resource
 * properties by reflection. The test checks that a Czech label and an embedded XML report
 * definition come back intact.
 */
using System;
using System.IO;
using System.Reflection;
using System.Resources;
using Xunit;

namespace MilaLio.Tests
{
    /// <summary>
    /// The WPF client does not run here; its built assembly loads in this process for what needs no WPF.
    /// </summary>
    public class ClientTests
    {
        /// <summary>
        /// Climbs five directories from the test output into the client's bin folder. It reuses the
        /// name of the test output's parent directory, so the client build of the same
        /// configuration is loaded.
        /// </summary>
        internal static Assembly Built(string dll) => Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "../../../../../001_Csbehere/bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0-windows", dll));

        static readonly Assembly client = Built("Csbehere.dll");

        static object Resource(string cls, string name)
            => client.GetType(cls).GetProperty(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);

        [Fact]
        public void TheClientReadsItsLabelsAndReportDefinitions()
        {
            Assert.Equal("Zaokrouhlování směn", Resource("Csbehere.Properties.Labels", "ZaokrouhlovaniSmen"));
            Assert.StartsWith("<?xml", new StreamReader(new MemoryStream((byte[])Resource("Csbehere.Properties.Resources", "VykazPrace"))).ReadToEnd());
        }
    }
}
