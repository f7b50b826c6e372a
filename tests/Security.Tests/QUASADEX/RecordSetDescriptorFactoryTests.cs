using System;
using System.Linq;

using Common;
using QUASADEX.Commands.Errors;
using QUASADEX.Converter;
using QUASADEX.Database;

using Xunit;

namespace Security.Tests.QUASADEX
{
    public class RecordSetDescriptorFactoryTests
    {
        [DataSetDescriptor("messages", "grid", true)]
        private class Message
        {
            [ColumnDescriptor("uri-info", true, "right", issortable: true, width: "70px", label: "{R.Uri}")]
            public string Uri;

            public string NotAColumn;

            [ColumnDescriptor(IsHidden = true, ColumnWidth = "20px")]
            public string actions;

            [ColumnDescriptor("shortdatetime", true, allowNull: true, color: "header", priority: 5)]
            public DateTime Time { get; set; }
        }

        [Fact]
        public void DescribesTheMarkedMembersInDeclaredOrder()
        {
            var d = RecordSetDescriptorFactory.GetDescriptor(typeof(Message));

            Assert.Equal(typeof(Message), d.RecordType);
            Assert.Equal(("messages", "grid", true), (d.DataSetName, d.ViewMode, d.EnableAutoGrid));
            Assert.Equal(new[] { "Uri", "actions", "Time" }, d.Columns.Select(c => c.Name));

            var uri = d.Columns[0];
            Assert.Equal(("uri-info", "right", "70px", "{R.Uri}"), (uri.CellTemplate, uri.TextAlign, uri.Width, uri.Label));
            Assert.True(uri.IsVisibleByDefault && uri.IsSortable);

            var actions = d.Columns[1];
            Assert.Equal(("Actions", "20px"), (actions.Label, actions.Width));
            Assert.False(actions.IsVisibleByDefault);
        }

        [Fact]
        public void AnUnmarkedTypeHasNoColumnsAndNullIsRejected()
        {
            Assert.Empty(RecordSetDescriptorFactory.GetDescriptor(typeof(Uri)).Columns);
            Assert.Throws<ArgumentNullException>(() => RecordSetDescriptorFactory.GetDescriptor(null));
        }

        [Fact]
        public void ConvertsAnExceptionTreeToErrorInfo()
        {
            var error = new AggregateException("all",
                new InvalidOperationException("one", new ArgumentException("inner")),
                new TimeoutException("two"));

            var info = ErrorInfoBasicConverter.GetErrorInfo(error);

            Assert.IsType<ExceptionErrorInfo>(info);
            Assert.Equal(nameof(AggregateException), info.TypeName);
            Assert.Equal(new[] { "one", "two" }, info.Errors.Select(e => e.Message));
            Assert.Equal("inner", info.Errors[0].Errors.Single().Message);
            Assert.Null(info.Errors[1].Errors);
        }
    }
}
