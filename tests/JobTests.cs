using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Visualize.Tests
{
    /// <summary>
    /// Each job of the add-in, run through the stand-in host and the tool's side of the link.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void VisualizeSendsTheNameAndAnswersAsk()
        {
            using (Tool tool = new Tool())
            {
                // This is the exact text SendVisualizeCmd writes: the tag, a space, the typed name
                // and the end mark. A Confirm that succeeds also hides the dialog.
                Assert.Equal("visualize head <ENDLINE>", tool.Visualize("head"));
                Assert.False(tool.Form.Visible);
                // An ask reply carries the name and type, and the address is "none" in every case
                // these tests check.
                Assert.Equal("<VARNAME> head <VARTYPE> Node* <ADDR> none <ENDLINE>", tool.Ask("ask head"));
            }
        }

        [Fact]
        public void DialogHoldsTheHostsDebuggerUntilCancelledOrClosed()
        {
            using (Tool tool = new Tool())
            {
                VisualizeForm first = tool.Form;
                Assert.True(first.Visible);
                // The form keeps the very automation object that Exec handed it.
                Assert.Same(tool.Dte, first.GetDTE2());
                tool.Visualize("head");
                // A second command while the dialog is open must leave the same form, because
                // Cancel is clicked on tool.Form but checked on first.
                tool.Command();
                tool.Click("btn_cancel");
                Assert.False(first.Visible);
                // The tool is still served after the dialog is gone.
                Assert.Equal("<VARNAME> count <VALUE> 3 <ENDLINE>", tool.Ask("show count"));
                // After Cancel, the next command yields a new dialog, and after Close, another new
                // one.
                VisualizeForm second = tool.Command();
                Assert.NotSame(first, second);
                second.Close();
                Assert.NotSame(second, tool.Command());
            }
        }

        [Fact]
        public void ConfirmRefusesUnknownNamesAndRetriesTheConnection()
        {
            using (Tool tool = new Tool(listening: false))
            {
                // "Can't Connect to xDIVA. xDIVA Started?", then "Var not found".
                Assert.Equal("", tool.Confirm("head"));
                // The listener starts only after the first Confirm, so that attempt finds no tool
                // and a later one connects.
                tool.Listen();
                // An unknown plain name gives a box captioned ERROR, while the other refusals show
                // boxes with an empty caption.
                Assert.Equal("ERROR", tool.Confirm("nosuch"));
                // "Something Wrong!" for a missing member or array, nothing for a missing element.
                Assert.Equal("", tool.Confirm("head.nosuch"));
                Assert.Equal("", tool.Confirm("nosuch[1][0]"));
                // Null means Confirm's watcher saw no box before the click returned.
                Assert.Null(tool.Confirm("nosuch[1]"));
                Assert.True(tool.Form.Visible);
                tool.Accept();
                // The link that an earlier Confirm made is accepted only now. The empty Read shows
                // that none of the refused names was sent to the tool.
                Assert.Equal("", tool.Read());
                Assert.Equal("visualize head <ENDLINE>", tool.Visualize("head"));
                // The command again, on the dialog that Confirm hid.
                tool.Command();
                // Accept waits only when no link is held, so the second Visualize reuses the link
                // already accepted.
                Assert.Equal("visualize count <ENDLINE>", tool.Visualize("count"));
            }
        }

        [Fact]
        public void AskAppliesTheTypeRules()
        {
            using (Tool tool = new Tool())
            {
                tool.Visualize("head");
                // Each expected string fixes one case of the type text sent: an array element, a
                // template type, an array of pointers, and a local that cannot be read.
                Assert.Equal("<VARNAME> pts[1] <VARTYPE> Point <ADDR> none <ENDLINE>", tool.Ask("ask pts[1]"));
                Assert.Equal("<VARNAME> nums <VARTYPE> std::vector<int,std::allocator<int>> <ADDR> none <ENDLINE>", tool.Ask("ask nums"));
                Assert.Equal("<VARNAME> ptrs <VARTYPE> (int*)[2]* <ADDR> none <ENDLINE>", tool.Ask("ask ptrs"));
                Assert.Equal("<VARNAME> gone <VARTYPE> !BAD! <ADDR> none <ENDLINE>", tool.Ask("ask gone"));
            }
        }

        [Fact]
        public void AskMarksADottedTypeInACSharpFrameAsAReference()
        {
            string session = Path.GetTempFileName();
            // Tool combines this absolute temp path with its base directory, and Path.Combine
            // keeps the absolute path as it is, so the frame's language here is C#.
            File.WriteAllText(session, "frame C#\nname | System.String | \"hi\"\n");
            using (Tool tool = new Tool(session))
            {
                tool.Visualize("name");
                Assert.Equal("<VARNAME> name <VARTYPE> System.String* <ADDR> none <ENDLINE>", tool.Ask("ask name"));
            }
        }

        [Fact]
        public void ShowReadsEachNameForm()
        {
            using (Tool tool = new Tool())
            {
                tool.Visualize("head");
                Assert.Equal("<VARNAME> head <VALUE> 0x00a01000 <ENDLINE>", tool.Ask("show head"));
                Assert.Equal("<VARNAME> head.val <VALUE> 1 <ENDLINE>", tool.Ask("show head.val"));
                // Names use dots even through pointer members. The null pointer head.next.next
                // comes back as "null", and a struct element comes back as its summary text.
                Assert.Equal("<VARNAME> head.next.val <VALUE> 2 <ENDLINE>", tool.Ask("show head.next.val"));
                Assert.Equal("<VARNAME> head.next.next <VALUE> null <ENDLINE>", tool.Ask("show head.next.next"));
                Assert.Equal("<VARNAME> arr[1] <VALUE> 5 <ENDLINE>", tool.Ask("show arr[1]"));
                Assert.Equal("<VARNAME> pts[1].x <VALUE> 3 <ENDLINE>", tool.Ask("show pts[1].x"));
                Assert.Equal("<VARNAME> grid[1][0] <VALUE> {v=8} <ENDLINE>", tool.Ask("show grid[1][0]"));
                Assert.Equal("<VARNAME> grid[1][0].v <VALUE> 8 <ENDLINE>", tool.Ask("show grid[1][0].v"));
            }
        }

        [Fact]
        public void StructListsTheMembersOfAClass()
        {
            using (Tool tool = new Tool())
            {
                tool.Visualize("head.next");
                Assert.Equal("<CLASSNAME> Node <ATTQUN> 2 <VARNAME> val <VARTYPE> int <VARNAME> next <VARTYPE> Node* <ENDLINE>", tool.Ask("struct Node"));
                Assert.Equal("<CLASSNAME> Point <ATTQUN> 2 <VARNAME> x <VARTYPE> int <VARNAME> y <VARTYPE> int <ENDLINE>", tool.Ask("struct Point"));
                Assert.Equal("<CLASSNAME> Cell <ATTQUN> 1 <VARNAME> v <VARTYPE> int <ENDLINE>", tool.Ask("struct Cell"));
                // Each member adds a name and type pair, with the member count after ATTQUN. A
                // class with no members listed gets an empty count.
                Assert.Equal("<CLASSNAME> Tree <ATTQUN> <ENDLINE>", tool.Ask("struct Tree"));
            }
        }

        [Fact]
        public void ScopeFindsLocalsAndAnyElement()
        {
            using (Tool tool = new Tool())
            {
                tool.Visualize("head");
                // A local, and an index past anything the session holds, both answer true. A
                // member path answers false.
                Assert.Equal("<VARNAME> count <VALUE> true <ENDLINE>", tool.Ask("scope count"));
                Assert.Equal("<VARNAME> arr[9] <VALUE> true <ENDLINE>", tool.Ask("scope arr[9]"));
                Assert.Equal("<VARNAME> head.val <VALUE> false <ENDLINE>", tool.Ask("scope head.val"));
            }
        }

        [Fact]
        public void DanglingTellsWhetherAPointerCanBeDereferenced()
        {
            using (Tool tool = new Tool())
            {
                tool.Visualize("head");
                // The reply is 1 for a pointer that can be followed and 0 for a null one.
                // checkRefValue gives the same digits directly, with 0 for count, which is not a
                // pointer.
                Assert.Equal("1 <ENDLINE>", tool.Ask("dangling head.next"));
                Assert.Equal("0 <ENDLINE>", tool.Ask("dangling head.next.next"));
                Assert.Equal("1", tool.Form.checkRefValue("head"));
                Assert.Equal("0", tool.Form.checkRefValue("count"));
            }
        }

        [Fact]
        public void SteppingUpdatesTheToolThenClosesTheDialog()
        {
            using (Tool tool = new Tool())
            {
                tool.Visualize("count");
                Assert.Equal("update <ENDLINE>", tool.Ask("<STEP>"));
                Assert.Equal("<VARNAME> count <VALUE> 4 <ENDLINE>", tool.Ask("show count"));
                Assert.Equal("", tool.Ask("<NEXT>"));
                // NEXT gets no reply. DoEvents runs queued window messages on this thread, which
                // owns the form, until the dialog is disposed or five seconds pass.
                Assert.True(SpinWait.SpinUntil(() => { Application.DoEvents(); return tool.Form.IsDisposed; }, 5000));
            }
        }

        [Fact]
        public void SyncDropsSteppingAndRefusesConfirm()
        {
            using (Tool tool = new Tool())
            {
                tool.Visualize("count");
                tool.Send("<sync_start>");
                // Sent without reading: between sync_start and sync_end a STEP is not acted on, so
                // count still reads 3 from the first frame.
                tool.Send("<STEP>");
                Assert.Equal("<VARNAME> count <VALUE> 3 <ENDLINE>", tool.Ask("show count"));
                tool.Command();
                // "The socket is locked, ..."
                Assert.Equal("", tool.Confirm("head"));
                tool.Send("<sync_end>");
                Assert.Equal("update <ENDLINE>", tool.Ask("<STEP>"));
            }
        }

        [Fact]
        public void VersionCheckAcceptsItsOwnAndStopsOnAnother()
        {
            // A host whose culture writes one as "1,0" still reads the tool's "1.0".
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            using (Tool tool = new Tool())
            {
                tool.Visualize("count");
                // A matching version gets no reply, and the link keeps answering requests.
                tool.Send("<ver>1.0");
                Assert.Equal("<VARNAME> count <VALUE> 3 <ENDLINE>", tool.Ask("show count"));
                // The watcher starts before the mismatch so it can close the box that the mismatch
                // raises. That reply has no end mark, so Read returns only after its one-second
                // wait.
                Task<string> box = Tool.CloseMessageBox();
                Assert.Equal("software is out of date", tool.Ask("<ver>2.0"));
                Assert.Equal("", box.Result);
                // After a version mismatch, requests are no longer answered.
                Assert.Equal("", tool.Ask("show count"));
            }
            CultureInfo.DefaultThreadCurrentCulture = null;
        }

        [Fact]
        public void OverEndsTheLoop()
        {
            using (Tool tool = new Tool())
            {
                tool.Visualize("count");
                // OVER gets no reply, and requests after it go unanswered.
                Assert.Equal("", tool.Ask("<OVER>"));
                Assert.Equal("", tool.Ask("show count"));
                // The add-in has closed its side of the link too.
                Assert.True(tool.Drop());
            }
        }

        [Fact]
        public void ADroppedLinkIsClosedAndTheNextConfirmConnectsAgain()
        {
            using (Tool tool = new Tool())
            {
                tool.Visualize("head");
                // Drop clears the held link, so the next Visualize has Accept wait for the
                // add-in's new connection made on Confirm.
                Assert.True(tool.Drop());
                tool.Command();
                Assert.Equal("visualize count <ENDLINE>", tool.Visualize("count"));
                Assert.Equal("<VARNAME> count <VALUE> 3 <ENDLINE>", tool.Ask("show count"));
            }
        }
    }
}
