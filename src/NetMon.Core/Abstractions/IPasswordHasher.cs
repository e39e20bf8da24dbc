namespace NetMon.Core.Abstractions;

public interface IPasswordHasher
{
    /// <summary>Returns (hash, salt, algorithm, iterations).</summary>
    (string Hash, string Salt, string Algorithm, int Iterations) Hash(string password);
    /// <summary>
    /// Takes the stored algorithm and iterations, so hashes made with older settings still verify.
    /// </summary>
    bool Verify(string password, string hash, string salt, string algorithm, int iterations);
    bool NeedsRehash(string algorithm, int iterations);

    /// <summary>Returns human-readable policy violations; empty collection = acceptable.</summary>
    IReadOnlyList<string> ValidatePolicy(string password);
}
