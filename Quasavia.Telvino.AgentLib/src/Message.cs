/*
 * Carries an action, a status and a value, each serialized as an XML attribute.
 */
namespace Quasavia.Telvino.AgentLib
{
    public class Message
    {

         [System.Xml.Serialization.XmlAttribute()]
         public string action;

         [System.Xml.Serialization.XmlAttribute()]
         public string status;
         
         [System.Xml.Serialization.XmlAttribute()]
         public string value;
         
    }
}
