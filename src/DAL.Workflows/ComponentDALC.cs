/*
 * Stores and loads the row that records where a component's type is found, through Database with
 * positional @p parameters. Saving an existing component_id overwrites that row's workflow,
 * assembly and type name instead of failing.
 */
using System;
using DO.Workflows;

namespace DAL.Workflows
{
    public class ComponentDALC
    {
        /// <summary>
        /// Inserts the component, or updates the stored one with its ID.
        /// </summary>
        public static void InsertComponent(ComponentReflector reflector)
        {
            // On a component_id clash, EXCLUDED holds the values of the row being inserted, so
            // every non-key column takes the new values.
            Database.Execute("INSERT INTO component (component_id, workflow_id, assembly_file_name, component_type_name) VALUES (@p0, @p1, @p2, @p3) "
                + "ON CONFLICT (component_id) DO UPDATE SET workflow_id = EXCLUDED.workflow_id, "
                + "assembly_file_name = EXCLUDED.assembly_file_name, component_type_name = EXCLUDED.component_type_name",
                reflector.ComponentID, reflector.WorkflowID, reflector.AssemblyFileName, reflector.ComponentTypeName);
        }

        /// <summary>
        /// The stored component, or null when there is none.
        /// </summary>
        public static ComponentReflector GetComponent(Guid componentID)
        {
            // The reader's indexes follow this column order, so assembly is 1, type name 2 and
            // workflow 3.
            return Database.QueryOne("SELECT component_id, assembly_file_name, component_type_name, workflow_id FROM component WHERE component_id = @p0",
                r => new ComponentReflector { ComponentID = r.GetGuid(0), AssemblyFileName = r.GetString(1), ComponentTypeName = r.GetString(2), WorkflowID = r.GetGuid(3) },
                componentID);
        }
    }
}
