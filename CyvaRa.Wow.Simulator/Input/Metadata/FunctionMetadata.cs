/*
 * Describes a formula function by name, description, return type and parameters, and offers a
 * fluent builder for it. Build starts the builder, chained AddParam calls append parameters in
 * call order, and Create hands back the finished object.
 */
using System;
using System.Collections.Generic;

namespace CyvaRa.Wow.Simulator.Input.Metadata
{
    public class FunctionMetadata
    {
        public string Type;
        public string Name;
        public string Title;
        public string Description;
        public bool HideInEditor;
        public string ReturnType;
        public List<VariableMetadata> Parameters;

        /// <summary>
        /// The builder never sets Type or Title, so both stay null unless they are assigned
        /// afterwards.
        /// </summary>
        public static FunctionMetadataBuilder Build(string name, Type returnType, string desc, bool hideInEditor = false)
        {
            return new FunctionMetadataBuilder(name, returnType, desc, hideInEditor);
        }

        public FunctionMetadata()
        {
            Parameters = new List<VariableMetadata>();
        }

        public class FunctionMetadataBuilder
        {
            private FunctionMetadata _func;

            public FunctionMetadataBuilder(string name, Type returnType, string desc, bool hideInEditor = false)
            {
                // Types are stored by Type.Name, the short name without a namespace, so
                // typeof(double) becomes "Double", and a null returnType throws here.
                _func = new FunctionMetadata()
                {
                    Name = name,
                    Description = desc,
                    ReturnType = returnType.Name,
                    HideInEditor = hideInEditor
                };
            }

            public FunctionMetadataBuilder AddParam(Type type, string name, string desc = null, string autoComplete = null)
            {
                _func.Parameters.Add(new VariableMetadata
                {
                    Type = type.Name,
                    Name = name,
                    Description = desc,
                    AutoCompleteType = autoComplete,
                });
                return this;
            }

            /// <summary>
            /// Returns the same instance the builder holds, not a copy, so AddParam calls made
            /// after Create still change the returned object.
            /// </summary>
            public FunctionMetadata Create()
            {
                return _func;
            }
        }
    }
}
