/*
 * Shows a welcome screen whose loading bar fills over about 2.5 seconds, then opens PortalPage
 * with the stored credentials and drops itself from the navigation stack.
 */
namespace VallaVex;

public partial class SplashPage : ContentPage
{
	private readonly string _username;
	private readonly string _password;
	private readonly string _fullName;
	private readonly string _filexEmail;

	public SplashPage(string username, string password, string fullName = "", string filexEmail = "")
	{
		InitializeComponent();
		_username = username;
		_password = password;
		// An empty or null full name falls back to the username for the greeting.
		_fullName = string.IsNullOrEmpty(fullName) ? username : fullName;
		_filexEmail = filexEmail;
	}

	protected override async void OnAppearing()
	{
		base.OnAppearing();
		await RunSplash();
	}

	private async Task RunSplash()
	{
		WelcomeLabel.Text = $"Welcome, {_fullName}!";
		SubLabel.Text = "Loading your vehicle database...";

		// Integer division gives 2500 / 60 = 41 ms per step, and 61 iterations take about 2.5
		// seconds.
		int steps = 60, total = 2500, stepMs = total / steps;
		for (int i = 0; i <= steps; i++)
		{
			double pct = (double)i / steps;
			// Before layout the track width is 0, so 280 stands in.
			double w = LoadingTrack.Width > 0 ? LoadingTrack.Width : 280;
			LoadingBar.WidthRequest = w * pct;
			if (i == 30) SubLabel.Text = "Connecting to portal.example...";
			if (i == 50) SubLabel.Text = "Almost ready...";
			await Task.Delay(stepMs);
		}

		await Navigation.PushAsync(new PortalPage(_username, _password));

		// After the push the splash page sits second from the top, and removing it keeps back
		// navigation from returning here.
		var stack = Navigation.NavigationStack.ToList();
		if (stack.Count >= 2)
			Navigation.RemovePage(stack[stack.Count - 2]);
	}
}
