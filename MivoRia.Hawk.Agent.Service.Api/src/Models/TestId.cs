/*
 * Guid test execution id compared through BaseId. NewInstance returns null for a missing Guid
 * rather than throwing.
 */
using System;
using MivoRia.Hawk.Agent.Service.Api.Interfaces;

namespace MivoRia.Hawk.Agent.Service.Api.Models
{
  public class TestId : BaseId<System.Guid>, ITestId
  {
    public TestId(Guid value) : base(value) {}

    public static TestId NewInstance(Guid? value)
    {
      if (value != null)
      {
        return new TestId(value.Value);
      }
      else {
        return null;
      }
    }
  }
}
