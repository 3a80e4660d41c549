/*
 * Each test starts the UIA helper over stubs/screen.txt, sends a screen point and checks the word,
 * its rectangles, the provider name or the error that comes back.
 */
using Xunit;

public class UiaHelperTests
{
    // The example screen's lines are "Hello, world! This is the stub screen." and
    // "It shows   plain text, line by line.", each character 8 px wide and 16 px high.
    [Fact]
    public void A_point_on_a_word_answers_the_word_its_rectangle_and_provider()
    {
        using var helper = HelperProcess.Uia();
        var reply = helper.Send("{\"id\":1,\"x\":60,\"y\":4}");
        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.Equal("world", reply.GetProperty("text").GetString());
        var rectangle = Assert.Single(reply.GetProperty("rectangles").EnumerateArray());
        Assert.Equal(new[] { 56.0, 0, 40, 16 }, new[] { "left", "top", "width", "height" }.Select(name => rectangle.GetProperty(name).GetDouble()));
        Assert.Equal("Stub:ControlType.Document", reply.GetProperty("provider").GetString());
    }

    [Fact]
    public void A_point_between_two_words_answers_the_white_space()
    {
        using var helper = HelperProcess.Uia();
        Assert.Equal("   ", helper.Send("{\"id\":2,\"x\":76,\"y\":20}").GetProperty("text").GetString());
    }

    [Fact]
    public void Points_without_text_and_lines_that_are_not_json_answer_errors()
    {
        using var helper = HelperProcess.Uia();
        // The longest line has 38 characters, 304 px, so x 400 is desktop, which has no
        // TextPattern; a negative x gets no element at all.
        Assert.Equal("text-pattern-unsupported", helper.Send("{\"id\":3,\"x\":400,\"y\":4}").GetProperty("error").GetString());
        Assert.Equal("element-not-found", helper.Send("{\"id\":4,\"x\":-1,\"y\":4}").GetProperty("error").GetString());
        var broken = helper.Send("not json");
        Assert.False(broken.GetProperty("ok").GetBoolean());
        Assert.Equal("ArgumentException", broken.GetProperty("error").GetString());
    }
}
