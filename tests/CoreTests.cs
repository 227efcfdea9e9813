/*
 * Checks switch parsing and the one-line JSON messages in-process, with no client or service
 * running.
 */
using Photocabine.Core;
using Xunit;

namespace Photocabine.Tests
{
    public class CoreTests
    {
        [Fact]
        public void InputArguments_TakesSwitchesInAnyCaseWithTheirValues()
        {
            // Case-insensitive, with prefix /. /C takes Shot.jpg as its value, while
            // /StartLiveView is followed by a switch and /transfer by nothing, so both hold null.
            var arguments = new InputArguments(new[] { "/StartLiveView", "/C", "Shot.jpg", "/transfer" }, "/", false);

            Assert.True(arguments.Contains("startliveview"));
            Assert.Null(arguments["startliveview"]);
            Assert.True(arguments.Contains("c"));
            Assert.Equal("Shot.jpg", arguments["c"]);
            Assert.True(arguments.Contains("transfer"));
            Assert.Null(arguments["transfer"]);
            Assert.False(arguments.Contains("exit"));
        }

        [Fact]
        public void ParamsAndResponse_TravelAsOneLineOfJson()
        {
            string command = new Params("Capture") { Param = "shot.jpg" }.ToString();
            string reply = new Response("System.Exception: No camera is connected !\r\n   at GetCamera()").ToString();

            // The error text holds a CRLF; Json.NET escapes it, so the reply stays a single line
            // on the pipe.
            Assert.DoesNotContain("\n", command);
            Assert.DoesNotContain("\n", reply);
            Assert.Equal("Capture", Params.FromJson(command).Command);
            Assert.Equal("shot.jpg", Params.FromJson(command).Param);
            Assert.Equal("System.Exception: No camera is connected !\r\n   at GetCamera()", Response.FromJson(reply).Error);
        }
    }
}
