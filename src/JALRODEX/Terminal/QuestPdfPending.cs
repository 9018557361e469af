// TEMPORARY until stubs/QuestPDF lands on main (not to be committed in the final state)
namespace QuestPDF.Fluent { }
namespace QuestPDF.Helpers { }
namespace QuestPDF.Infrastructure { }
