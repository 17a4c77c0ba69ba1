namespace VallaVex;

public class App : Application
{
    protected override Window CreateWindow(IActivationState? activationState)
    {
        // The window opens on the licence gate; a licence that still verifies moves straight on.
        var gate = new LicensePage();
        var navigation = new NavigationPage(gate);
        OpenMainPageIfLicensed(navigation, gate);
        return new Window(navigation);
    }

    static async void OpenMainPageIfLicensed(NavigationPage navigation, LicensePage gate)
    {
        if (!await LicensePage.VerifyStoredLicense())
            return;
        // As LicensePage does after activation: push MainPage, then remove the gate below it.
        await navigation.PushAsync(new MainPage());
        navigation.Navigation.RemovePage(gate);
    }
}
