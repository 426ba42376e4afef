/*
 * A node's template: the prototypes of its connection points, in list order.
 */
using System.Collections.Generic;

public class NodePrototype
{
    public List<ConnectionPointPrototype> connections = new List<ConnectionPointPrototype>();
}
