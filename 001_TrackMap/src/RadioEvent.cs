/*
 * Serializable value type holding one radio message's identifier, category, urgency and context
 * prompt; the constructor only copies its four arguments.
 */
using System;

[Serializable]
public struct RadioEvent
{
    public string id;
    public RadioCategory category;
    public RadioUrgency urgency;
    public string contextPrompt;

    public RadioEvent(
        string id,
        RadioCategory category,
        RadioUrgency urgency,
        string contextPrompt)
    {
        this.id = id;
        this.category = category;
        this.urgency = urgency;
        this.contextPrompt = contextPrompt;
    }
}
