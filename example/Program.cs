// The library's usage comment made runnable:
// dotnet run --project example -- GENERATOR USER KEY PATH [PATH...]
using System;
using norbenor.tokengen;

// Fewer than four arguments means a generator, user, key and at least one path were not all given,
// so the program exits with status 2 before running the generator.
if (args.Length < 4)
{
    Console.Error.WriteLine("usage: example GENERATOR USER KEY PATH [PATH...]");
    return 2;
}
// The user is the second argument and the first transfer path the fourth; the direction is always
// upload.
ASTokenGen tokenGen = new ASTokenGen(args[1], args[3], Direction.UPLOAD);
tokenGen.AsTokenGenPath = args[0];
tokenGen.EncryptionKey = args[2];
for (int i = 4; i < args.Length; i++)
{
    tokenGen.addTransferPath(args[i]);
}
ASToken token = tokenGen.generateASToken();
if (token == null)
{
    Console.Error.WriteLine("No token was generated (set Logging = true to see why).");
    return 1;
}
Console.WriteLine(token);
// Reads the fresh token back through the library so the printed fields reflect what the generator
// reports.
ASToken details = tokenGen.getTokenDetails(token.TokenString);
Console.WriteLine("User: " + details.User + ", direction: " + details.Direction + ", expires: " + details.ExpirationTime + ", paths: " + details.NumberOfPaths);
Console.WriteLine("Valid: " + tokenGen.isTokenValid(token));
return 0;
