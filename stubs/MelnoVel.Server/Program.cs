// Stand-in : remplaçant du serveur MelnoVel (le vrai serveur n'est pas dans le dépôt). État en mémoire,
// perdu à l'arrêt. Il répond à tous les appels d'AccountClient, mais sans modèle de langage (le coach
// recompose la question et les faits reçus), sans distribution de tables au tournoi du soir, sans
// paiement (tout compte reste Free) et sans licence (api/licence refuse toujours).
// Lancement : dotnet run --project stubs/MelnoVel.Server --urls http://127.0.0.1:5080
await MelnoVel.Server.StandInServer.Build(args).RunAsync();
