using MelteNo.Core.Models;
using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

public sealed class DictationServiceTests
{
    [Fact]
    public async Task Start_off_windows_answers_unsupported_instead_of_throwing()
    {
        var result = await new DictationService().StartAsync(CancellationToken.None);
        Assert.Equal((false, null, ActionResultCodes.Unsupported), (result.Ok, result.SessionId, result.Error));
    }

    [Fact]
    public async Task Unknown_id_has_no_stream_and_stop_answers_not_found()
    {
        var dictation = new DictationService();
        Assert.Null(dictation.GetStream("missing"));
        var stop = await dictation.StopAsync("missing");
        Assert.Equal((false, null, ActionResultCodes.NotFound), (stop.Ok, stop.Text, stop.Error));
    }
}
