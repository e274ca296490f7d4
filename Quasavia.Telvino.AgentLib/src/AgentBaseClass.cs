/*
 * Abstract base whose subclasses must supply a class name as a string.
 */
using System.Xml.Serialization;

namespace Quasavia.Telvino.AgentLib
{
      public abstract class AgentBaseClass
      {

            public abstract string getClassName();

      }
}
