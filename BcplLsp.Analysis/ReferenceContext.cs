/*
 * An enum with nine labels for the syntactic position in which a name reference occurs.
 */
namespace BcplLsp.Analysis;

public enum ReferenceContext
{
    Call,
    AssignmentTarget,
    AssignmentSource,
    IndexBase,
    IndexOffset,
    FieldAccess,
    Argument,
    Other,
    NamedExpression,
}
