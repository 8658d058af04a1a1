// Stands in for the ObveRa add-in's backend server. Start: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080
BackendApp.Create(args).Run();
