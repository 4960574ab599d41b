using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using WebSocketSharp;
using Xunit;

namespace Tests
{
    public class DocumentRetrieverTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture fixture;

        public DocumentRetrieverTests(HostFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// The outer loop retries for up to 30 s on a fresh connection; the inner loop polls every
        /// 50 ms until a document appears, the socket closes, or 5 s pass. The lookup always uses
        /// the title "A", so the "B" message in the second test is found through its process.
        /// </summary>
        private DocumentInfo SendAndWait(string message, string processName, int processId)
        {
            // sends again on a new connection when one is dropped (as under load); a browser's stays open
            var watch = Stopwatch.StartNew();
            DocumentInfo document = null;
            while (document == null && watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                using var socket = new WebSocket("ws://127.0.0.1:11700/");
                socket.Connect();
                socket.Send(message);
                var sent = Stopwatch.StartNew();
                while ((document = fixture.Doc(processName, processId, "A")) == null
                       && socket.ReadyState == WebSocketState.Open && sent.Elapsed < TimeSpan.FromSeconds(5))
                    Thread.Sleep(50);
            }
            return document;
        }

        [Fact]
        public void SocketMessageWithProcessIdIsTheDocumentOfThatProcessAndItsPrivateStatus()
        {
            var document = SendAndWait(
                "{\"ProcessName\":\"firefox\",\"ProcessId\":4242,\"Url\":\"https://example.org/a\",\"Title\":\"A\",\"IsPrivate\":true}",
                "firefox", 4242);

            Assert.Equal("https://example.org/a", document.DocumentName);
            // The group name is the URL's host.
            Assert.Equal("example.org", document.DocumentGroupName);
            var tracker = fixture.Host.CreateDocumentTracker();
            // IsPrivate true makes the tracker report that process as private, while another
            // process stays public.
            Assert.Equal(ApplicationStatus.Private, tracker.GetStatus(new ApplicationInfo { ProcessName = "firefox", ProcessId = 4242 }));
            Assert.Equal(ApplicationStatus.Public, tracker.GetStatus(new ApplicationInfo { ProcessName = "chrome", ProcessId = 4243 }));
        }

        [Fact]
        public void SocketMessageWithoutProcessIdIsFoundByMappedProcessName()
        {
            // The message says "Firefox" and has no id, yet a lookup for firefox-esr with id 999
            // finds it; chrome with the same title gets nothing.
            var document = SendAndWait(
                "{\"ProcessName\":\"Firefox\",\"Url\":\"https://example.com/b\",\"Title\":\"B\"}",
                "firefox-esr", 999);

            Assert.Equal("https://example.com/b", document.DocumentName);
            Assert.Null(fixture.Doc("chrome", 998, "B"));
        }

        [Theory]
        [InlineData("Plugins.AutoCAD.AutoCADRetriever")]
        [InlineData("Plugins.AutoDeskInventor.InventorRetriever")]
        [InlineData("Plugins.MsProject.MsProjectRetriever")]
        [InlineData("Plugins.Visio.VisioRetriever")]
        public void ComRetrieverAnswersNothingForAWindowOfAnotherProcess(string retrieverType)
        {
            // The retriever is picked by full type name among all registered document retrievers.
            var retriever = fixture.Host.Container.GetAllInstances<IDocumentRetreiver>().Single(r => r.GetType().FullName == retrieverType);

            Assert.Null(retriever.GetDocument(new ApplicationInfo { ProcessName = "notepad", ProcessId = 7, WindowTitle = "a.txt - Notepad" }));
        }
    }
}
