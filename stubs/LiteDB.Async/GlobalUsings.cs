// Stand-in for LiteDB.Async: shared usings.
global using System.Linq.Expressions;
