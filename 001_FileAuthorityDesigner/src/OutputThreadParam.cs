/*
 * Base for per-thread parameters, holding the shared ThreadPoolParam.
 */
namespace FileAuthorityDesigner;

public class OutputThreadParam
{
    public ThreadPoolParam m_ThreadPoolParam;
    public OutputThreadParam() { }
}
