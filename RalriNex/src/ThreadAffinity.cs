/*
 * Empty static class with no members, so it holds no state.
 */
using System.CodeDom.Compiler;

internal static class ThreadAffinity
{
}
