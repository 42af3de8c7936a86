/*
 * Tests WorkflowManager.UpdateJobInstruction, which copies fields from an upstream output onto an
 * instruction passed by ref, following a list of CodeFieldMapper entries. A mapper without Code
 * copies the value directly. A mapper with Code runs that C# snippet with the upstream value as
 * fromObj. A mapper naming a field missing on either side leaves the instruction unchanged. A
 * snippet that fails to compile surfaces as an InvalidOperationException carrying the compiler's
 * error code.
 */
using System;
using BLL.Workflows;
using DO.Workflows;
using Xunit;

namespace Workflows.Tests
{
    public class UpdateJobInstructionTests
    {
        [Fact]
        public void MappersCopyOrConvertTheUpstreamValue()
        {
            EmailOutput upstream = new EmailOutput { ComponentID = Guid.NewGuid(), JobID = Guid.NewGuid() };
            InstructionBase instruction = new EmailInstruction { Subject = "unchanged", CC = "unchanged" };
            CodeFieldMapper[] mappers =
            {
                new CodeFieldMapper { FromFieldName = "JobID", ToFieldName = "JobID" },
                new CodeFieldMapper { FromFieldName = "ComponentID", ToFieldName = "Subject", ToType = typeof(string),
                    Code = "return \"Component \" + fromObj.ToString(\"N\");" },
                new CodeFieldMapper { FromFieldName = "Missing", ToFieldName = "CC" },
                new CodeFieldMapper { FromFieldName = "JobID", ToFieldName = "Missing" }
            };

            WorkflowManager.UpdateJobInstruction(ref instruction, upstream, mappers);

            Assert.Equal(upstream.JobID, instruction.JobID);
            Assert.Equal("Component " + upstream.ComponentID.ToString("N"), ((EmailInstruction)instruction).Subject);
            Assert.Equal("unchanged", ((EmailInstruction)instruction).CC);
        }

        [Fact]
        public void MapperCodeThatDoesNotCompileThrowsWithTheCompilersMessage()
        {
            InstructionBase instruction = new EmailInstruction();
            CodeFieldMapper[] mappers = { new CodeFieldMapper { FromFieldName = "JobID", ToFieldName = "Subject", ToType = typeof(string), Code = "return fromObj;" } };

            Exception error = Assert.Throws<InvalidOperationException>(() => WorkflowManager.UpdateJobInstruction(ref instruction, new EmailOutput(), mappers));
            // CS0029 is the C# cannot-implicitly-convert error: the snippet returns the Guid where
            // a string is required.
            Assert.Contains("CS0029", error.Message);
        }
    }
}
