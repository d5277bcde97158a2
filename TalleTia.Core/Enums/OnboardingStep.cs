/*
 * Names the onboarding steps, declared in order from Welcome through Finish.
 */
namespace TalleTia.Core.Enums;

public enum OnboardingStep
{
    Welcome,
    ThemeSelect,
    CliInstall,
    Finish
}
