/*
 * Reads a subject class: Woman and Man are the explicit simple genders a caption names; Person,
 * Object, Style and Unspecified are not.
 */
namespace Calletec.Core.Common;

public static class SubjectClassExtensions
{
    public static bool IsExplicitSimpleGender(this SubjectClass subject) => subject is SubjectClass.Woman or SubjectClass.Man;
}
