// Stand-in for the framework's target-definitions service (Intel.DAL.Services.TargetDefinitions): reads a
// target-definitions XML file into nodes, each named by its Name attribute or else its element name, with its
// attributes as tags and its element name under the tag "type", and hands out its tables by element name.
using System;
using System.Linq;
using System.Xml.Linq;
using Intel.DAL.Common.IState;
using Intel.DAL.Services.TargetTopology;

namespace Intel.DAL.Services.TargetDefinitions
{
    public interface IServiceTargetDefinitions
    {
        IStateNavIterator GetTables(LNode node, string strTableName);
    }

    public class ParseTargetDefinitionException : Exception
    {
        public ParseTargetDefinitionException(string message)
            : base(message)
        {
        }

        public ParseTargetDefinitionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class ServiceTargetDefinitions : IServiceTargetDefinitions
    {
        private readonly StateVertex _rootVertex;

        public ServiceTargetDefinitions(string strPath)
        {
            try
            {
                _rootVertex = _CreateVertex(XDocument.Load(strPath).Root);
            }
            catch (Exception e) when (e is System.Xml.XmlException || e is System.IO.IOException)
            {
                throw new ParseTargetDefinitionException(string.Format("Unable to read target definitions '{0}': {1}", strPath, e.Message), e);
            }
        }

        /// <summary>One navigator per element of that name under the document root.</summary>
        public IStateNavIterator GetTables(LNode node, string strTableName)
        {
            return new StateNavIterator(new StateNav(_rootVertex).GetNextGenNodes()
                .Where(nav => nav.TryGetTagValue("type", out string strType) && strType == strTableName));
        }

        private static StateVertex _CreateVertex(XElement element)
        {
            NodeProps properties = new NodeProps { Tags = element.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value) };
            properties.Tags["type"] = element.Name.LocalName;
            StateVertex vertex = new StateVertex((string)element.Attribute("Name") ?? element.Name.LocalName, properties);
            if (!element.HasElements)
            {
                vertex.Text = element.Value;
            }
            foreach (XElement childElement in element.Elements())
            {
                StateVertex child = _CreateVertex(childElement);
                vertex.AddChild(child.Name, child, -1);
            }
            return vertex;
        }
    }
}
