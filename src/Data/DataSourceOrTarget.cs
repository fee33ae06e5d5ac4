/*
 * Exposes read-only public views over design-model data source and target objects. Each wrapper
 * keeps a reference to its design object and answers every property by reading that object at
 * access time. The one exception is the XML level, which wraps its schema location and WSDL
 * options once, when it is constructed. There are two branches: the generic branch adds file and
 * content settings, and the XML branch adds schema and WSDL settings on top of them.
 * ConvertFromDesign picks the concrete wrapper from the runtime type of the design object it is
 * given.
 */
using System;

#pragma warning disable 1591

namespace GARRETRA.BI.StoredProcessService.Data
{
    /// <summary>
    /// Root of the wrapper hierarchy. It implements both IDataSource and IDataTarget, so one
    /// instance can be handed out in either role. Because the class is [Serializable], the
    /// referenced design object is serialized along with it, so binary serialization succeeds only
    /// if that design object is serializable too.
    /// </summary>
    [Serializable]
    public abstract class DataSourceOrTarget : IDataSource, IDataTarget
    {
        /// <summary>
        /// Design object this level reads from. Derived levels keep their own field, typed to their
        /// own design level, that points at the same object.
        /// </summary>
        Design.Data.DataSourceOrTarget _base;

        /// <summary>
        /// Rejects null before storing, so every getter on this level can dereference _base without
        /// a check.
        /// </summary>
        protected DataSourceOrTarget(Design.Data.DataSourceOrTarget designDataSourceOrTarget)
        {
            if (designDataSourceOrTarget == null)
            {
                throw new ArgumentNullException("designDataSourceOrTarget", Localize.Text("Argument cannot be null"));
            }

            _base = designDataSourceOrTarget;
        }

        #region IDataSource Members/IDataTarget Members

        /// <summary>
        /// Read from the design object on each access, so the result reflects that object's current
        /// value rather than a copy taken at construction.
        /// </summary>
        public virtual string Description
        {
            get
            {
                return _base.Description;
            }
        }

        public virtual string Label
        {
            get
            {
                return _base.Label;
            }
        }

        public virtual string Name
        {
            get
            {
                return _base.Name;
            }
        }

        /// <summary>
        /// Unlike the other members of this group, Type is not virtual, so derived wrappers cannot
        /// change what it reports.
        /// </summary>
        public DataSourceOrTargetType Type
        {
            get
            {
                return _base.Type;
            }
        }

        //
        // Converts the internal design model object to the subset shared for external consumption...
        //
        internal static DataSourceOrTarget ConvertFromDesign(GARRETRA.BI.StoredProcessService.Design.Data.DataSourceOrTarget ddsot)
        {
            //
            // Process type-specific base member variables along with common memmber variables...
            //
            if (ddsot is Design.Data.GenericSource)
            {
                // The type tests run in order and the first match wins, so a design object that
                // satisfied more than one test would get the wrapper of the earliest test that
                // matches.
                return new GenericSource((Design.Data.GenericSource)ddsot);
            }
            else if (ddsot is Design.Data.GenericTarget)
            {
                return new GenericTarget((Design.Data.GenericTarget)ddsot);
            }
            else if (ddsot is Design.Data.XmlSource)
            {
                return new XmlSource((Design.Data.XmlSource)ddsot);
            }
            else if (ddsot is Design.Data.XmlTarget)
            {
                return new XmlTarget((Design.Data.XmlTarget)ddsot);
            }

            // Reached for a null argument, since "is" is false for null, and for any design type
            // not tested above. Callers must be ready to handle a null result.
            return null;
        }

        #endregion
    }

    /// <summary>
    /// Middle level for file-based sources and targets, forwarding the file reference, content type
    /// and multipass flag.
    /// </summary>
    [Serializable]
    public abstract class GenericSourceOrTarget : DataSourceOrTarget
    {
        /// <summary>
        /// Holds the same object as the base class field, but typed as
        /// Design.Data.GenericSourceOrTarget so the generic members can be reached without casts.
        /// </summary>
        Design.Data.GenericSourceOrTarget _base;

        protected GenericSourceOrTarget(Design.Data.GenericSourceOrTarget designGenericSourceOrTarget) : base(designGenericSourceOrTarget)
        {
            if (designGenericSourceOrTarget == null)
            {
                throw new ArgumentNullException("designGenericSourceOrTarget", Localize.Text("Argument cannot be null"));
            }

            _base = designGenericSourceOrTarget;
        }

        /// <summary>
        /// Fileref, ContentType and Multipass are all virtual pass-throughs, re-read from the
        /// design object on every call.
        /// </summary>
        public virtual string Fileref
        {
            get
            {
                return _base.Fileref;
            }
        }

        public virtual string ContentType
        {
            get
            {
                return _base.ContentType;
            }
        }

        public virtual bool Multipass
        {
            get
            {
                return _base.Multipass;
            }
        }
    }

    /// <summary>
    /// The constructor is internal, so code outside the assembly gets instances only through
    /// members such as ConvertFromDesign.
    /// </summary>
    [Serializable]
    public sealed class GenericSource : GenericSourceOrTarget
    {
        internal GenericSource(Design.Data.GenericSource designGenericSource) : base(designGenericSource)
        {
            if (designGenericSource == null)
            {
                throw new ArgumentNullException("designGenericSource", Localize.Text("Argument cannot be null"));
            }
        }
    }

    /// <summary>
    /// Target counterpart of GenericSource. It adds no members of its own, so its public surface is
    /// exactly that of GenericSourceOrTarget.
    /// </summary>
    [Serializable]
    public sealed class GenericTarget : GenericSourceOrTarget
    {
        internal GenericTarget(Design.Data.GenericTarget designGenericTarget) : base(designGenericTarget)
        {
            if (designGenericTarget == null)
            {
                throw new ArgumentNullException("designGenericTarget", Localize.Text("Argument cannot be null"));
            }
        }
    }

    /// <summary>
    /// Read-only view over a design schema type location, returning its namespace, type name and
    /// URI straight from the wrapped object.
    /// </summary>
    [Serializable]
    public class SchemaTypeLocation
    {
        Design.Data.SchemaTypeLocation _base;
        internal SchemaTypeLocation(Design.Data.SchemaTypeLocation designSchemaTypeLocation)
       {
            if (designSchemaTypeLocation == null)
            {
                throw new ArgumentNullException("designSchemaTypeLocation", Localize.Text("Argument cannot be null"));
            }

            _base = designSchemaTypeLocation;
        }

        public string Namespace 
        { 
            get
            {
                return _base.Namespace;
            }
        }

        public string TypeName
        {
            get
            {
                return _base.TypeName;
            }
        }

        public string Uri
        {
            get
            {
                return _base.Uri;
            }
        }
    }

    /// <summary>
    /// Read-only view over the design WSDL generation options: whether the schema is embedded in
    /// the WSDL, and the reference type.
    /// </summary>
    [Serializable]
    public class WsdlGenerationOptions
    {
        Design.Data.WsdlGenerationOptions _base;
        internal WsdlGenerationOptions(Design.Data.WsdlGenerationOptions designWsdlGenerationOptions)
        {
            if (designWsdlGenerationOptions == null)
            {
                throw new ArgumentNullException("designWsdlGenerationOptions", Localize.Text("Argument cannot be null"));
            }

            _base = designWsdlGenerationOptions;
        }

        public bool EmbedSchemaInWSDL
        {
            get
            {
                return _base.EmbedSchemaInWSDL;
            }
        }

        public WsdlReferenceType WsdlReferenceType
        {
            get
            {
                return _base.WsdlReferenceType;
            }
        }
    }

    /// <summary>
    /// XML level of the hierarchy. Besides the generic members, it exposes the schema location and
    /// WSDL options as wrapper objects.
    /// </summary>
    [Serializable]
    public abstract class XmlSourceOrTarget : GenericSourceOrTarget
    {
        Design.Data.XmlSourceOrTarget _base;
        SchemaTypeLocation _schemaTypeLocation;
        WsdlGenerationOptions _wsdlGenerationOptions;

        internal XmlSourceOrTarget(Design.Data.XmlSourceOrTarget designXmlSourceOrTarget) : base(designXmlSourceOrTarget)
        {
            if (designXmlSourceOrTarget == null)
            {
                throw new ArgumentNullException("designXmlSourceOrTarget", Localize.Text("Argument cannot be null"));
            }

            _base = designXmlSourceOrTarget;
            // Wraps both nested design objects eagerly. If the design object has no schema
            // location or no WSDL options, the nested constructor throws ArgumentNullException and
            // this wrapper is never built. After construction, the same two wrapper instances are
            // returned on every access.
            _schemaTypeLocation = new SchemaTypeLocation(_base.SchemaTypeLocation);
            _wsdlGenerationOptions = new WsdlGenerationOptions(_base.WsdlGenerationOptions);
        }

        public SchemaTypeLocation SchemaTypeLocation
        {
            get
            {
                return _schemaTypeLocation;
            }
        }

        public WsdlGenerationOptions WsdlGenerationOptions
        {
            get
            {
                return _wsdlGenerationOptions;
            }
        }
    }

    /// <summary>
    /// Sealed XML source. It is constructed through ConvertFromDesign, and all of its data comes
    /// from XmlSourceOrTarget.
    /// </summary>
    [Serializable]
    public sealed class XmlSource : XmlSourceOrTarget
    {
        internal XmlSource(Design.Data.XmlSource designXmlSource) : base(designXmlSource)
        {
            if (designXmlSource == null)
            {
                throw new ArgumentNullException("designXmlSource", Localize.Text("Argument cannot be null"));
            }
        }
    }

    /// <summary>
    /// Sealed XML target, the mirror of XmlSource, with no members beyond those it inherits.
    /// </summary>
    [Serializable]
    public sealed class XmlTarget : XmlSourceOrTarget
    {
        internal XmlTarget(Design.Data.XmlTarget designXmlTarget) : base(designXmlTarget)
        {
            if (designXmlTarget == null)
            {
                throw new ArgumentNullException("designXmlTarget", Localize.Text("Argument cannot be null"));
            }
        }
    }
}
