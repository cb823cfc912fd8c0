// Stand-in for the Pri.LongPath assembly, which is not served here. No code calls it; the
// monitor's launcher (001_Selrinor/src/Program.cs) copies Pri.LongPath.dll beside the exe, so an
// empty assembly of that name lets the copy succeed. It holds no types on purpose.
