/*
 * Rewrites lambdas written against one type into the same lambdas over another type, by swapping
 * the parameter and rebinding direct member accesses to same-named members of the new type. Both
 * public conversions create a TDto parameter that keeps the old parameter's name, run
 * ReplaceVisitor over the body, and wrap the result in a new lambda.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Jalsavo.DataVault.Entities.Helpers
{
	public static class PredicateHelper
	{
		public static Expression<Func<TDto, bool>> ConvertBooleanExpression<TEntity, TDto>(
			this Expression<Func<TEntity, bool>> expression)
		{
			var param = Expression.Parameter(typeof(TDto), expression.Parameters[0].Name);
			var body = new ReplaceVisitor(expression.Parameters[0], param).Visit(expression.Body);
			return Expression.Lambda<Func<TDto, bool>>(body, param);
		}

		public static Expression<Func<TDto, object>> ConvertObjectExpression<TEntity, TDto>(
			this Expression<Func<TEntity, object>> expression)
		{
			var param = Expression.Parameter(typeof(TDto), expression.Parameters[0].Name);
			var body = new ReplaceVisitor(expression.Parameters[0], param).Visit(expression.Body);
			return Expression.Lambda<Func<TDto, object>>(body, param);
		}

		private class ReplaceVisitor : ExpressionVisitor
		{
			private readonly ParameterExpression _oldParam;
			private readonly ParameterExpression _newParam;

			public ReplaceVisitor(ParameterExpression oldParam, ParameterExpression newParam)
			{
				_oldParam = oldParam;
				_newParam = newParam;
			}

			protected override Expression VisitParameter(ParameterExpression node)
			{
				return node == _oldParam ? _newParam : base.VisitParameter(node);
			}

			/// <summary>
			/// Only members read directly off the old parameter are rebound; in x.A.B the inner x.A
			/// is rebound through base.VisitMember while B keeps its original member. First throws
			/// when TDto has no member of that name.
			/// </summary>
			protected override Expression VisitMember(MemberExpression node)
			{
				// Not a member of the TEntity object
				if (node.Expression != _oldParam)
				{
					return base.VisitMember(node);
				}

				// Visit TDto object
				var newExpression = Visit(node.Expression);

				// Find the member of TDto with the same name
				var newMember = _newParam.Type.GetMember(node.Member.Name).First();

				return Expression.MakeMemberAccess(newExpression, newMember);
			}
		}
	}
}
