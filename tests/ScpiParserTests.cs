/*
 * Tests the SCPI command tree. The constructor builds one MEASure:VOLTage node whose handler
 * records each executed command string. The tests check name lookup, query detection, path listing
 * and semicolon-separated execution against that node.
 */
using SolsaRel.Instrument;
using System.Collections.Generic;
using Xunit;

namespace SolsaRel.Tests
{
    public class ScpiParserTests
    {
        readonly ScpiParser _parser = new ScpiParser();
        readonly ScpiItem _voltage;
        readonly List<string> _executed = new List<string>();

        public ScpiParserTests()
        {
            // The handler casts its argument to ScpiCommandItem and records CommandString, which
            // the Execute test shows keeps the case the caller typed.
            _voltage = _parser.Add("MEASure", null)
                .Add("VOLTage", new SimpleCommandDelegate(o => _executed.Add(((ScpiCommandItem)o).CommandString)));
        }

        ScpiItem Find(string command, out bool isQuery)
        {
            ScpiItem item;
            List<string> commandParams;
            _parser.Parse(command, out item, out commandParams, out isQuery);
            return item;
        }

        [Fact]
        public void ParseFindsCommandsByFullAndShortNamesOnly()
        {
            bool isQuery;
            Assert.Same(_voltage, Find("MEAS:VOLT", out isQuery));
            Assert.False(isQuery);
            Assert.Same(_voltage, Find("measure:voltage", out isQuery));
            // ME is neither the full name nor the uppercase short form, so lookup finds nothing.
            Assert.Null(Find("ME:VOLT", out isQuery));
            Find("MEAS?", out isQuery);
            Assert.True(isQuery);
            Assert.Same(_voltage, Find("MEAS:VOLT?", out isQuery));
            Assert.True(isQuery);
        }

        [Fact]
        public void CommandListGivesFullPaths()
        {
            Assert.Equal(new[] { "MEASure:VOLTage" }, _parser.CommandList);
        }

        [Fact]
        public void ExecuteRunsEachCommandAndStopsAtTheFirstFailure()
        {
            Assert.True(_parser.Execute("MEAS:VOLT;measure:voltage"));
            Assert.Equal(new[] { "MEAS:VOLT", "measure:voltage" }, _executed);

            _executed.Clear();
            Assert.False(_parser.Execute("MEAS:VOLT;BOGUS;MEAS:VOLT"));
            Assert.Equal(new[] { "MEAS:VOLT" }, _executed);

            _executed.Clear();
            // A space after the semicolon and a trailing semicolon still give two runs and a true
            // result.
            Assert.True(_parser.Execute("MEAS:VOLT; MEAS:VOLT;"));
            Assert.Equal(2, _executed.Count);
        }
    }
}
