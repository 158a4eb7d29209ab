/*
 * Stand-in for ConfigurationSubstitution, which no registry here serves, written from its caller
 * in src/. EnableSubstitutions gathers the builder's sources into one source whose provider
 * replaces each placeholder, such as ${NAME}, by the entry NAME of the same sources whenever a
 * value is read, so values changed by a reload are seen. A second call gathers the sources again
 * into one such source, so no value is replaced twice.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using System.Text.RegularExpressions;

namespace ConfigurationSubstitution;

/// <summary>
/// What becomes of a placeholder whose entry is not there.
/// </summary>
public enum UnresolvedVariableBehaviour
{
    Throw = 0,
    KeepPlaceholder = 1,
    ReplaceWithEmpty = 2
}

public static class SubstitutionExtensions
{
    public static IConfigurationBuilder EnableSubstitutions(this IConfigurationBuilder builder, string startsWith, string endsWith, UnresolvedVariableBehaviour unresolvedVariableBehaviour)
    {
        var sources = builder.Sources.SelectMany(s => s is SubstitutionSource substitutionSource ? substitutionSource.Sources : [s]).ToList();
        builder.Sources.Clear();
        return builder.Add(new SubstitutionSource(sources, new Regex(Regex.Escape(startsWith) + "(.+?)" + Regex.Escape(endsWith)), unresolvedVariableBehaviour));
    }
}

public class SubstitutionSource : IConfigurationSource
{
    public IList<IConfigurationSource> Sources { get; }

    public Regex Placeholder { get; }

    public UnresolvedVariableBehaviour UnresolvedVariableBehaviour { get; }

    public SubstitutionSource(IList<IConfigurationSource> sources, Regex placeholder, UnresolvedVariableBehaviour unresolvedVariableBehaviour)
    {
        Sources = sources;
        Placeholder = placeholder;
        UnresolvedVariableBehaviour = unresolvedVariableBehaviour;
    }

    public IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        return new SubstitutionProvider(this, Sources.Select(s => s.Build(builder)).ToList());
    }
}

public class SubstitutionProvider : IConfigurationProvider
{
    private readonly SubstitutionSource source;
    private readonly IList<IConfigurationProvider> providers;
    private ConfigurationRoot root;

    public SubstitutionProvider(SubstitutionSource source, IList<IConfigurationProvider> providers)
    {
        this.source = source;
        this.providers = providers;
    }

    public void Load()
    {
        // The inner root loads its providers when it is created.
        if (root == null)
        {
            root = new ConfigurationRoot(providers);
        }
        else
        {
            root.Reload();
        }
    }

    public bool TryGet(string key, out string value)
    {
        value = root[key];
        if (value == null)
        {
            return false;
        }
        value = source.Placeholder.Replace(value, match =>
        {
            var replacement = root[match.Groups[1].Value];
            if (replacement != null)
            {
                return replacement;
            }
            return source.UnresolvedVariableBehaviour switch
            {
                UnresolvedVariableBehaviour.Throw => throw new KeyNotFoundException($"Configuration variable \"{match.Groups[1].Value}\" in \"{key}\" not found"),
                UnresolvedVariableBehaviour.KeepPlaceholder => match.Value,
                _ => string.Empty
            };
        });
        return true;
    }

    public void Set(string key, string value)
    {
        root[key] = value;
    }

    public IChangeToken GetReloadToken()
    {
        return root.GetReloadToken();
    }

    public IEnumerable<string> GetChildKeys(IEnumerable<string> earlierKeys, string parentPath)
    {
        return providers.Aggregate(earlierKeys, (keys, provider) => provider.GetChildKeys(keys, parentPath));
    }
}
