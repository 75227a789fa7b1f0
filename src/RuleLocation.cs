namespace WindowsFirewallControl
{
    /// <summary>
    /// Network locations a new rule applies to (RuleServices.GetLocation turns them into bits).
    /// </summary>
    public enum RuleLocation
    {
        All,
        Domain,
        Private,
        DomainPrivate,
        Public,
        DomainPublic,
        PrivatePublic
    }
}
