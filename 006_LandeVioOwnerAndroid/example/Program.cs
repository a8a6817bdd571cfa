// The owner app's example: does the Android host's part on this machine and prints what the first
// page shows. With a user name and password it then signs in through the login page and prints
// the page that opens. The cloud API is the one LANDEVIO_API_URL names (the stand-in in stubs/).
using LandeVio.Owner.Example;

if (Environment.GetEnvironmentVariable("LANDEVIO_API_URL") is null)
{
    Console.Error.WriteLine("Set LANDEVIO_API_URL to the cloud API, e.g. http://127.0.0.1:5080 (the stand-in in stubs/).");
    return 1;
}

await MainLoop.Run(async () =>
{
    var platform = HeadlessPlatform.Start(Directory.CreateTempSubdirectory("landevio-owner-").FullName);
    Print(platform, "Первая страница");
    if (args.Length >= 2)
    {
        var page = platform.CurrentPage;
        var entries = page.GetVisualTreeDescendants().OfType<Entry>().ToList();
        entries[0].Text = args[0];
        entries[1].Text = args[1];
        page.GetVisualTreeDescendants().OfType<Button>().First(b => b.Text == "Войти").SendClicked();
        for (var i = 0; i < 100 && platform.CurrentPage == page; i++) await Task.Delay(100);
        await Task.Delay(1000);
        Print(platform, "После входа");
    }
});
return 0;

static void Print(HeadlessPlatform platform, string heading)
{
    var page = platform.CurrentPage;
    Console.WriteLine($"== {heading}: {page.GetType().Name} «{page.Title}»");
    foreach (var text in HeadlessPlatform.Texts(page)) Console.WriteLine("  " + text);
}
