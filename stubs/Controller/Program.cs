// Stand-in for the product's controller and its identity providers: entry point.
using Controller;

var controller = ControllerStandIn.Create(args);
Console.WriteLine($"CA fingerprint: {controller.CaFingerprint}");
Console.WriteLine($"Profile URL: {controller.ProfileUrl}");
controller.App.Run();
