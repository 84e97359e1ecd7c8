// Stand-in for the outside e-invoicing platform (see PlatformServer.cs): starts it on the URL in appsettings.json or --urls.
EInvoicingPlatform.PlatformServer.Build(args).Run();
