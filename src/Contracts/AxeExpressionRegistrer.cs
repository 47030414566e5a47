/*
 * Registers two global expression functions, RP1CommsPayload and RP1WeatherPayload, which take no
 * arguments and both return 100. Registration happens in the static constructor, so it runs once,
 * when the type is first used. RegisterExpressionParsers does nothing, and every parser member
 * overridden from BaseParser throws NotSupportedException, so this type cannot parse expressions
 * itself.
 */
using System;
using ContractConfigurator;
using ContractConfigurator.ExpressionParser;

namespace RPAxe.Contracts
{
    public class AxeExpressionRegistrer : BaseParser, IExpressionParserRegistrer
    {
        private const int DEFAULT_PAYLOAD = 100;

        /// <summary>
        /// A static constructor runs at most once, before the first instance is created or any
        /// static member is used.
        /// </summary>
        static AxeExpressionRegistrer()
        {
            RegisterGlobalFunction(new Function<int>("RP1CommsPayload", DefaultPayload, false));
            RegisterGlobalFunction(new Function<int>("RP1WeatherPayload", DefaultPayload, false));
        }

        private static int DefaultPayload()
        {
            return DEFAULT_PAYLOAD;
        }

        /// <summary>
        /// Left empty because the static constructor has already registered the functions before
        /// any instance exists.
        /// </summary>
        public void RegisterExpressionParsers()
        {
        }

        public override System.Reflection.MethodInfo methodParseStatementInner => throw new NotSupportedException();

        public override System.Reflection.MethodInfo methodGetRval => throw new NotSupportedException();

        public override System.Reflection.MethodInfo methodApplyBooleanOperator => throw new NotSupportedException();

        public override System.Reflection.MethodInfo methodParseStatement => throw new NotSupportedException();

        public override System.Reflection.MethodInfo methodParseMethod => throw new NotSupportedException();

        public override System.Reflection.MethodInfo methodCompleteIdentifierParsing => throw new NotSupportedException();

        public override System.Reflection.MethodInfo method_ConvertType => throw new NotSupportedException();

        public override void ExecuteAndStoreExpression(string key, string expression, DataNode dataNode)
        {
            throw new NotSupportedException();
        }

        public override object ParseExpressionGeneric(string key, string expression, DataNode dataNode)
        {
            throw new NotSupportedException();
        }
    }
}
