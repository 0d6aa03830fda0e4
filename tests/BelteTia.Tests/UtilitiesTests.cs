/*
 * Unit tests for small helpers: file-name cleaning on Customer, cutting a row out of an HTML table
 * string, exact Id-attribute matching on XElement, ObservableCollection.AddRange, and parsing
 * "identifier::value" filters. None of them create a database.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;
using BelteTia.Model;
using BelteTia.Utilities;
using Utilities;
using Xunit;

namespace BelteTia.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void FileNames_LoseIllegalCharacters()
        {
            // Both '/' and '\0' are removed. An unset name gives an empty string, not null.
            Assert.Equal("MusterCo", new Customer { FirstName = "Muster/Co\0" }.NameForFile);
            Assert.Equal("", new Customer().NameForFile);
        }

        [Fact]
        public void GetRowFromHtmlTable_CutsFromTheIdentifierThroughTheFollowingEnd()
        {
            const string html = "<tr>a</tr><tr id=\"x\"><td>1</td></tr><tr>b</tr>";

            // The cut runs from the identifier through the first "</tr>" after it. A missing
            // identifier or a missing end marker throws InvalidOperationException.
            Assert.Equal("<tr id=\"x\"><td>1</td></tr>", html.GetRowFromHtmlTable("<tr id=\"x"));
            Assert.Throws<InvalidOperationException>(() => html.GetRowFromHtmlTable("<tr id=\"y"));
            Assert.Throws<InvalidOperationException>(() => html.GetRowFromHtmlTable("<tr id=\"x", "</table>"));
        }

        [Fact]
        public void HasId_ComparesTheIdAttributeExactly()
        {
            var element = new XElement("Row", new XAttribute("Id", "Total"));

            Assert.True(element.HasId("Total"));
            Assert.False(element.HasId("total"));
            // Matching is case-sensitive, and both a null id and a missing attribute give false.
            Assert.False(element.HasId(null));
            Assert.False(new XElement("Row").HasId("Total"));
        }

        [Fact]
        public void AddRange_AcceptsAQueryOverTheSameCollection()
        {
            var collection = new ObservableCollection<int> { 1, 2 };

            // The source is a lazy query over the collection itself. The result 1, 2, 10, 20 shows
            // it is read over the original two items only, not over items as they are added.
            collection.AddRange(collection.Select(x => x * 10));

            Assert.Equal(new[] { 1, 2, 10, 20 }, collection);
        }

        [Fact]
        public void IdentityFilter_SplitsTheGoToFiltersAndKeepsPlainText()
        {
            // The identifier comes before "::" and the filter after it. An empty identifier, as in
            // "::5", leaves Identifier null. Text without the separator becomes the filter, and
            // null gives both null.
            Assert.Equal(("invoiceId", "5"), Parse("invoiceId::5"));
            Assert.Equal(("parcelnumber", "123R"), Parse("parcelnumber::123R"));
            Assert.Equal(("customerNumber", "12345"), Parse("customerNumber::12345"));
            Assert.Equal((null, "Muster"), Parse("Muster"));
            Assert.Equal((null, "5"), Parse("::5"));
            Assert.Equal((null, null), Parse(null));
        }

        private static (string, string) Parse(string filter)
        {
            var idFilter = new IdentityFilter(filter);
            return (idFilter.Identifier, idFilter.Filter);
        }
    }
}
