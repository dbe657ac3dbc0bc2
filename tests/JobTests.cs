using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Visualize.Stubs;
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
                Assert.Equal("visualize head <ENDLINE>", tool.Visualize("head"));
                Assert.False(tool.Form.Visible);
                Assert.Equal("<VARNAME> head <VARTYPE> Node* <ADDR> none <ENDLINE>", tool.Ask("ask head"));
            }
        }
    }
}
