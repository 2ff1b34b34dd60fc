// Stand-in for the Ixvera.Proglibs.Dis runtime, which is not available here: src/ only imports the
// namespace and calls nothing in it.
namespace Ixvera.Proglibs.Dis {
}
