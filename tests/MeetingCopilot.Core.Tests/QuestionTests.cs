using MeetingCopilot.Core;

namespace MeetingCopilot.Core.Tests;

public class QuestionTests
{
    [Fact]
    public void A_question_is_detected_and_a_logistics_line_is_not()
    {
        Assert.True(Wire.LooksLikeQuestion("So tell me about a project you led last year"));
        Assert.False(Wire.LooksLikeQuestion("Sorry, can you hear me now?"));
    }
}
