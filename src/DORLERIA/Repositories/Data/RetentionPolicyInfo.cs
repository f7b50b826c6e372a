namespace DORLERIA.Repositories.Data {

    /// <summary>Describes a retention policy.</summary>
    public class RetentionPolicyInfo {
    }
}
