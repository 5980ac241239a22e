namespace MeetingCopilot.Core.Tests;

public class QuestionTests
{
    [Fact]
    public void A_question_is_detected_and_a_logistics_line_is_not()
    {
        Assert.True(Wire.LooksLikeQuestion("So tell me about a project you led last year"));
        // This line ends in a question mark yet is expected to be false, so a trailing '?' alone
        // does not make a question.
        Assert.False(Wire.LooksLikeQuestion("Sorry, can you hear me now?"));
    }

    [Fact]
    public void Questions_are_read_from_the_last_sentence()
    {
        Assert.True(Wire.LooksLikeQuestion("We use Kafka. It scales well?"));
        Assert.True(Wire.LooksLikeQuestion("Okay, um, how did you size the cluster"));
        Assert.True(Wire.LooksLikeQuestion("I would love to hear your experience with Rust"));
        Assert.False(Wire.LooksLikeQuestion("Why? Great."));
        Assert.False(Wire.LooksLikeQuestion("We shipped it on time last quarter"));
        Assert.False(Wire.LooksLikeQuestion("Great, shall we get started?"));
    }

    [Fact]
    public void History_is_cut_in_blocks_and_the_image_budget_drops_the_oldest_images()
    {
        // Roles alternate, so every even index is a user turn and every odd index is an assistant
        // turn.
        var roles = Enumerable.Range(0, 30).Select(i => i % 2 == 0 ? "user" : "assistant").ToArray();
        Assert.Equal(0, Wire.HistoryStart(roles[..23]));
        // Up to 23 messages nothing is cut. At 24 the start jumps to 8 and stays there through 30,
        // and 32 messages move it to 16, so the start moves in whole steps.
        Assert.Equal(8, Wire.HistoryStart(roles[..24]));
        Assert.Equal(8, Wire.HistoryStart(roles));
        Assert.Equal(16, Wire.HistoryStart([.. roles, "user", "assistant"]));
        // With block 9 the start is 10, not 9: index 9 here is an assistant turn and 10 is the
        // user turn after it.
        Assert.Equal(10, Wire.HistoryStart(roles[..25], block: 9));

        var history = Enumerable.Range(0, 3).Select(i => new ChatMessage(i % 2 == 0 ? "user" : "assistant", $"m{i}", [new string('x', 60)])).ToArray();
        // Each of the three messages carries a 60-character image. Under a budget of 100 only the
        // newest fits, since a second would bring the total to 120.
        var bounded = Wire.BoundedHistory(history, imageBudget: 100);
        Assert.Equal([null, null, history[2].Images], bounded.Select(m => m.Images));
        Assert.Equal("abc", Wire.Limit("abcdef", 3));
    }

    [Fact]
    public void The_transcript_window_cuts_long_text_on_a_boundary_behind_the_marker()
    {
        Assert.Equal(("short text", 0), TranscriptWindow.Window("  short text \n"));
        // Each sentence is 26 characters, which makes 15,600 in all, far more than the window
        // holds.
        var sentences = string.Concat(Enumerable.Range(0, 600).Select(i => $"Sentence number {i:000} ends. "));
        var (context, head) = TranscriptWindow.Window(sentences);
        Assert.StartsWith(TranscriptWindow.Marker + " Sentence number 154 ends.", context);
        Assert.EndsWith("599 ends.", context);
        Assert.InRange(context.Length, TranscriptWindow.MinChars, TranscriptWindow.MaxChars);
        Assert.InRange(head, TranscriptWindow.HeadMinChars, context.Length);
        // Appending text must leave the first head characters unchanged, so the start of the
        // window stays stable as the transcript grows.
        Assert.Equal(context[..head], TranscriptWindow.Window(sentences + "More words follow here.").Context[..head]);
    }

    [Fact]
    public void Copied_transcript_spans_follow_the_mode_and_survive_a_restart()
    {
        // Blank lines are dropped and each line is trimmed, so " b " becomes "b".
        var lines = TranscriptCopyTracker.Lines("a\n\nq1\n b \nq2\n");
        Assert.Equal(["a", "q1", "b", "q2"], lines);
        var tracker = new TranscriptCopyTracker();
        Assert.Null(tracker.Payload(lines, 1, TranscriptCopyMode.Off));
        Assert.Equal(("a\nq1", 2), tracker.Payload(lines, 1, TranscriptCopyMode.SinceQuestion));
        // The tracker remembers the question at index 1 from the previous call, so only the lines
        // after it, through index 3, come back.
        Assert.Equal(("b\nq2", 2), tracker.Payload(lines, 3, TranscriptCopyMode.SinceQuestion));
        Assert.Equal(("a\nq1\nb\nq2", 4), tracker.Payload(lines, 3, TranscriptCopyMode.Whole));
        // This list is shorter than the remembered position, so the payload starts over from its
        // first line.
        Assert.Equal(("a", 1), tracker.Payload(["a", "b"], 0, TranscriptCopyMode.SinceQuestion));

        tracker.MarkPasted(3);
        // The lower mark is expected not to move the mark back: the next payload still begins at
        // index 3 with "q2".
        tracker.MarkPasted(1);
        Assert.Equal(("q2", 1), tracker.PayloadSincePaste(lines));
        Assert.Null(tracker.PayloadSincePaste(lines[..3]));
        // A one-line list, shorter than the mark of 3, is treated as a restarted transcript and
        // returned whole.
        Assert.Equal(("new", 1), tracker.PayloadSincePaste(["new"]));
        Assert.Equal(TranscriptCopyMode.Off, TranscriptCopyMode.Normalize("sometimes"));
    }
}
