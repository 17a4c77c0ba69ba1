/*
 * Checks the password field on MainPage: the eye toggles masking, and the Caps Lock warning
 * updates as text is typed.
 */
namespace VallaVex.Tests;

public class PasswordFieldTests
{
    [Fact]
    public void TheEyeShowsAndHidesThePassword()
    {
        var output = Host.Run("type PasswordEntry s3cret\ntap EyeBtn\ntap EyeBtn\n", () => new MainPage());

        // Splitting on the header puts each MainPage screen in its own piece. The last three
        // pieces are the screens after typing and after each of the two taps.
        var screens = output.Split("=== MainPage ===");
        Assert.Contains("[PasswordEntry: ******]", screens[^3]);
        Assert.Contains("[PasswordEntry: s3cret]", screens[^2]);
        Assert.Contains("[PasswordEntry: ******]", screens[^1]);
    }

    [Fact]
    public void TheCapsLockWarningFollowsTheKeyWhenTyping()
    {
        var output = Host.Run("capslock on\ntype PasswordEntry A\ncapslock off\ntype PasswordEntry Ab\n", () => new MainPage());

        var screens = output.Split("=== MainPage ===");
        // screens[^4] is the screen after "capslock on", before anything has been typed.
        Assert.DoesNotContain("CAPS LOCK IS ON", screens[^4]);
        Assert.Contains("CAPS LOCK IS ON", screens[^3]);
        Assert.DoesNotContain("CAPS LOCK IS ON", screens[^1]);
    }
}
